/*
 * Calls functions of a native SAT library, loaded by P/Invoke from a fixed path, and records each
 * exchange in a text log. Every public wrapper follows the same path. It clears the shared
 * requestMensagem property and appends an "Envio" line through gravarLog. It then calls the native
 * entry point and copies the returned ANSI string, appends a "Resposta" line, and returns that
 * same text. Any exception from the native call is turned into a fixed pipe-delimited string
 * ending in the exception message, so callers receive a string instead of an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace CalsaTro
{
    public class ClassCONN
    {
        // Variável armazenar o caminho
        private const string strSATDLL = @"C:\SAT\SAT.dll";

        /// <summary>
        /// Every import uses the Cdecl convention, and string arguments are marshaled as
        /// null-terminated ANSI strings. The IntPtr result points to a string in native memory. The
        /// wrappers copy it with Marshal.PtrToStringAnsi, and nothing here releases that memory.
        /// </summary>
        [DllImport(strSATDLL, EntryPoint = "ConsultarSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ConsultarSAT(int numeroSessao);

        [DllImport(strSATDLL, EntryPoint = "ConsultarStatusOperacional", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ConsultarStatusOperacional(int numeroSessao,
                                                  [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao);

        [DllImport(strSATDLL, EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr EnviarDadosVenda(int numeroSessao,
                                        [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
                                        [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport(strSATDLL, EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CancelarUltimaVenda(int numeroSessao,
                                          [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
                                          [MarshalAs(UnmanagedType.LPStr)] string chave,
                                          [MarshalAs(UnmanagedType.LPStr)] string dadosCancelamento);

        [DllImport(strSATDLL, EntryPoint = "ExtrairLogs", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ExtrairLogs(int numeroSessao,
                                  [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao);

        /// <summary>
        /// Unlike the other imports, this one is public, so callers can reach it directly and skip
        /// the logging and exception handling in SetTesteFimAFim.
        /// </summary>
        [DllImport(strSATDLL, EntryPoint = "TesteFimAFim", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TesteFimAFim(int numeroSessao,
                                          [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
                                          [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        public void Main(string[] args)
        {
        }

        /// <summary>
        /// Holds the most recent response. Each wrapper overwrites it, so its value always reflects
        /// the latest call made on this instance.
        /// </summary>
        public string requestMensagem { get; set; }
        public bool rastreiaLog { get; set; }

        /// <summary>
        /// Método para gravar em txt tudo que é enviado para o SAT e seu retorno
        /// </summary>
        /// <param name="p_comando">Comando executado</param>
        /// <param name="p_resposta">Mensagem</param>
        private void gravarLog(string p_comando, string p_resposta)
        {
            //data e hora da transação
            var l_datahora = DateTimeOffset.Now.ToString("o").Replace(':', '-').Replace('/','-');
            //resposta é a concatenação da string da transação e a resposta
            var resposta = l_datahora + '|' + p_comando + '|' + p_resposta;
            //cria o arquivo de log para gravar o que foi enviado e o que retornou
            using (StreamWriter outputFile = new StreamWriter(@"C:\SAT\CalsaTro_log.txt", true))
            {
                // The StreamWriter is opened in append mode, which creates the file if it is
                // missing. It is opened and closed on every call, so each line is flushed before
                // the method returns.
                outputFile.WriteLine(resposta);
            }
        } //gravarLog

        // ------------------------------------

        public string GetConsultarSAT(int p_numero_sessao)
        {
            // The property is reset before the "Envio" log line is built. That line therefore ends
            // with an empty field: only the method name and session number are recorded, not the
            // request contents.
            requestMensagem = "";

            gravarLog(GetCurrentMethod(), "Envio|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            try
            {
                // If the DLL or entry point cannot be loaded, the exception surfaces on this call.
                // The catch block then handles it like any other failure.
                requestMensagem = Marshal.PtrToStringAnsi(ConsultarSAT(p_numero_sessao));
            }
            catch (Exception ex)
            {
                // The fixed prefix keeps the same pipe-separated layout as a native reply. The
                // exception text goes in the last field, so code that splits the response on '|'
                // still finds several fields.
                requestMensagem = "000000|00000|0000|CSF:" + ex.Message;
            }
            // The "Resposta" line repeats the session number, which lets a send and its reply be
            // matched in the log file.
            gravarLog(GetCurrentMethod(), "Resposta|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            return requestMensagem;
        }

        // ------------------------------------

        public string GetConsultarStatusOperacional(int p_numero_sessao, string p_codigo)
        {
            requestMensagem = "";

            gravarLog(GetCurrentMethod(), "Envio|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            try
            {
                requestMensagem = Marshal.PtrToStringAnsi(ConsultarStatusOperacional(p_numero_sessao, p_codigo));
            }
            catch (Exception ex)
            {
                requestMensagem = "000000|00000|0000|CSF:" + ex.Message;
            }

            gravarLog(GetCurrentMethod(), "Resposta|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            return requestMensagem;
        }

        // ------------------------------------

        public string SetEnviarDadosVenda(int p_numero_sessao, string p_codigo, string p_dadosvenda)
        {
            requestMensagem = "";

            gravarLog(GetCurrentMethod(), "Envio|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            try
            {
                requestMensagem = Marshal.PtrToStringAnsi(EnviarDadosVenda(p_numero_sessao, p_codigo, p_dadosvenda));
            }
            catch (Exception ex)
            {
                requestMensagem = "000000|00000|0000|CSF:" + ex.Message;
            }

            gravarLog(GetCurrentMethod(), "Resposta|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            return requestMensagem;
        }

        // ------------------------------------

        public string SetCancelarUltimaVenda(int p_numero_sessao, string p_codigo, string p_chave, string p_dadoscancela)
        {
            requestMensagem = "";

            gravarLog(GetCurrentMethod(), "Envio|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            try
            {
                // The native function receives three strings besides the session number: the
                // activation code, the key, and the cancellation data, in that order.
                requestMensagem = Marshal.PtrToStringAnsi(CancelarUltimaVenda(p_numero_sessao, p_codigo, p_chave, p_dadoscancela));
            }
            catch (Exception ex)
            {
                requestMensagem = "000000|00000|0000|CSF:" + ex.Message;
            }

            gravarLog(GetCurrentMethod(), "Resposta|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            return requestMensagem;
        }

        // ------------------------------------

        public string SetExtrairLogs(int p_numero_sessao, string p_codigo)
        {
            requestMensagem = "";

            gravarLog(GetCurrentMethod(), "Envio|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            try
            {
                requestMensagem = Marshal.PtrToStringAnsi(ExtrairLogs(p_numero_sessao, p_codigo));
            }
            catch (Exception ex)
            {
                requestMensagem = "000000|00000|0000|CSF:" + ex.Message;
            }

            gravarLog(GetCurrentMethod(), "Resposta|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            return requestMensagem;
        }

        // ------------------------------------
        public string SetTesteFimAFim(int p_numero_sessao, string p_codigo, string p_dadosvenda)
        {
            requestMensagem = "";

            gravarLog(GetCurrentMethod(), "Envio|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            try
            {
                // This calls the same native entry point that is exposed publicly as TesteFimAFim,
                // but wraps it with logging and exception conversion.
                requestMensagem = Marshal.PtrToStringAnsi(TesteFimAFim(p_numero_sessao, p_codigo, p_dadosvenda));
            }
            catch (Exception ex)
            {
                requestMensagem = "000000|00000|0000|CSF:" + ex.Message;
            }

            gravarLog(GetCurrentMethod(), "Resposta|" + p_numero_sessao.ToString() + '|' + requestMensagem);

            return requestMensagem;
        }



        /// <summary>
        /// NoInlining keeps this method as its own stack frame. Frame 0 is therefore
        /// GetCurrentMethod itself, and frame 1 is the wrapper that called it. If the method were
        /// inlined, frame 1 could be a different method and the log would show the wrong name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetCurrentMethod()
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            // For example, when called from GetConsultarSAT, frame 1 is GetConsultarSAT, so the
            // log's command field reads "GetConsultarSAT".
            System.Diagnostics.StackFrame sf = st.GetFrame(1);

            return sf.GetMethod().Name;
        }

    } // ClassCONN
}
