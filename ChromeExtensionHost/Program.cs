/*
 * Runs as a one-shot native messaging host that passes a single browser request to the SAT library
 * and returns its reply. Main reads one UTF-8 JSON message from standard input, framed by a 4-byte
 * length prefix. It then checks two things: WMI must list a Plug and Play device whose description
 * is exactly "EASYS@T", and a ConsultarSAT(0) call must not throw. Next it calls the native
 * function named by the "comando" field, using fields of the same JSON object as arguments, and
 * decodes the returned null-terminated UTF-8 text with getString. prepareAnswer splits that text
 * on '|' into a JSON array, and writeAnswer writes it to standard output with the same 4-byte
 * length prefix; the process handles at most one message per run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Json;
using System.Management;


namespace ChromeExtensionHost
{
    /// <summary>
    /// Has no fields, so every value used in a run comes from the single parsed request or from the
    /// native library's return values.
    /// </summary>
    class Program
    {
        #region imports ptBR+UTF8; chamadas das bibliotecas

        /// <summary>
        /// Every import binds to the same fixed absolute path with the Cdecl convention and returns
        /// an IntPtr to null-terminated text, which callers turn into a string with getString and
        /// never free. String arguments use the default DllImport marshalling, which passes them as
        /// ANSI char pointers, while the returned text is decoded as UTF-8.
        /// </summary>
        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AtivarSAT(UInt32 numeroSessao, UInt32 subComando, string codigoDeAtivacao, string cnpj, UInt32 cUF);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ComunicarCertificadoICPBRASIL(UInt32 numeroSessao, string codigoDeAtivacao, string certificado);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr EnviarDadosVenda(UInt32 numeroSessao, string codigoDeAtivacao, string dadosVenda);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CancelarUltimaVenda(UInt32 numeroSessao, string codigoDeAtivacao, string chave, string dadosCancelamento);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConsultarSAT(UInt32 numeroSessao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TesteFimAFim(UInt32 numeroSessao, string codigoDeAtivacao, string dadosVenda);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConsultarStatusOperacional(UInt32 numeroSessao, string codigoDeAtivacao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConsultarNumeroSessao(UInt32 numeroSessao, string codigoDeAtivacao, UInt32 cNumeroDeSessao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConfigurarInterfaceDeRede(UInt32 numeroSessao, string codigoDeAtivacao, string dadosConfiguracao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AssociarAssinatura(UInt32 numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AtualizarSoftwareSAT(UInt32 numeroSessao, string codigoDeAtivacao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ExtrairLogs(UInt32 numeroSessao, string codigoDeAtivacao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr BloquearSAT(UInt32 numeroSessao, string codigoDeAtivacao);

        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DesbloquearSAT(UInt32 numeroSessao, string codigoDeAtivacao);

        /// <summary>
        /// opcao, novoCodigo and confNovoCodigo are forwarded exactly as the request gives them;
        /// the two new codes are not compared with each other here.
        /// </summary>
        [DllImport("C:/SAT/SAT.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TrocarCodigoDeAtivacao(UInt32 numeroSessao, string codigoDeAtivacao, UInt32 opcao, string novoCodigo, string confNovoCodigo);


        #endregion

        /// <summary>
        /// Lists every Win32_PnPEntity that WMI reports, not only USB devices, and copies three
        /// string properties of each into a USBDeviceInfo; a property that WMI leaves null stays
        /// null. The searcher is disposed right after Get, and the returned collection is
        /// enumerated afterwards and disposed explicitly before the list is returned.
        /// </summary>
        private static List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_PnPEntity"))
                collection = searcher.Get();

            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Description")
                ));
            }
            collection.Dispose();
            return devices;
        }

        /// <summary>
        /// Returns true at the first device whose Description equals "EASYS@T" under C#'s ordinal,
        /// case-sensitive == comparison; a null Description does not match, and an empty device
        /// list gives false.
        /// </summary>
        private static Boolean isEasysatConnected()
        {
            List<USBDeviceInfo> devices = GetUSBDevices();
            foreach (var device in devices)
            {
                if (device.Description == "EASYS@T") return true;
            }
            return false;
        }

        #region codificacao ptBR+UTF8

        /// <summary>
        /// Counts bytes until the first zero byte, copies that many into a managed array and
        /// decodes them as UTF-8, so the terminator is excluded and a pointer to a zero byte gives
        /// "". The count is in bytes, not characters: "não" spans 4 bytes but decodes to 3 chars.
        /// The native memory is only read here.
        /// </summary>
        private static string DecodeUtf8FromString(IntPtr utf8Str)
        {
            int len = 0;
            while (Marshal.ReadByte(utf8Str, len) != 0) ++len;
            byte[] buffer = new byte[len];
            Marshal.Copy(utf8Str, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Used after every native call in Main; it only forwards to DecodeUtf8FromString.
        /// </summary>
        public static string getString(IntPtr ptr)
        {
            return DecodeUtf8FromString(ptr);
        }

        #endregion

        #region troca de mensagens com a extensao do navegador

        /// <summary>
        /// Writes the 4-byte length from BitConverter, in the machine's byte order (little-endian
        /// on x86), and then the UTF-8 bytes. The length counts bytes, not characters, so a reply
        /// "ação" is prefixed with 6.
        /// </summary>
        private static void writeAnswer(Stream stream, string str)
        {
            byte[] answer = Encoding.UTF8.GetBytes(str);
            stream.Write(BitConverter.GetBytes(answer.Length), 0, 4);
            stream.Write(answer, 0, answer.Length);
        }

        /// <summary>
        /// Builds {"comando": command, "resposta": [...]} with one array element per '|'-separated
        /// piece of str. For example, "123|0|texto" becomes ["123","0","texto"], text without '|'
        /// becomes a one-element array, and "" becomes [""]. ToString serializes the object to JSON
        /// text.
        /// </summary>
        private static string prepareAnswer(string command, string str)
        {
            dynamic answer = new JsonObject();
            answer.comando = command;
            answer.resposta = new JsonArray();

            foreach (string s in str.Split('|'))
            {
                answer.resposta.Add(s);
            }

            return answer.ToString();
        }

        #endregion

        private static void end()
        {
            Console.WriteLine("end");
            Console.Read();
        }

        /// <summary>
        /// Handles a single request per process in a fixed order: read the frame, parse it, run
        /// both device checks, dispatch, answer. Any exception that reaches the outer catch, such
        /// as a JSON parse error or a failed field conversion, is answered with an empty comando
        /// and the malformed-command message.
        /// </summary>
        private static void Main(string[] args)
        {
            using (var stdin = Console.OpenStandardInput())
            using (var stdout = Console.OpenStandardOutput())
            {
                try
                {
                    // The first four bytes hold the message length in the byte order BitConverter
                    // uses, which matches the framing writeAnswer produces.
                    byte[] lengthBytes = new byte[4];
                    stdin.Read(lengthBytes, 0, lengthBytes.Length);
                    int length = BitConverter.ToInt32(lengthBytes, 0);

                    // A declared length of zero makes this first Read return 0, so the process
                    // exits without writing any reply. A negative length makes the array
                    // allocation throw, which ends in the outer catch.
                    var buffer = new byte[length];
                    int read = stdin.Read(buffer, 0, length);
                    if (read <= 0)
                        return;
                    // Read may return fewer bytes than requested, so reading continues until the
                    // declared length is reached. If the stream ends first, the loop stops and the
                    // buffer is decoded as it stands, including any unfilled zero bytes.
                    while (read < length)
                    {
                        int count = stdin.Read(buffer, read, length - read);
                        if (count <= 0) break;
                        read += count;
                    }

                    //hora da conexao com easy@sat!
                    string entrada = Encoding.UTF8.GetString(buffer);
                    // Parsed as dynamic so each field below is read by name; each assignment to a
                    // typed local converts the JSON value, and a value that cannot be converted
                    // throws into the outer catch.
                    dynamic objeto = JsonValue.Parse(entrada);

                    // Read before the device checks so that their error replies also echo the
                    // requested command.
                    string comando = objeto.comando;

                    #region checkers
                    // First check: the device must appear in the WMI list before any call into the
                    // library is made; otherwise the error is answered and the process ends.
                    if (!isEasysatConnected())
                    {
                        writeAnswer(stdout, prepareAnswer(comando, "Erro: EASYS@T Kryptus não conectado."));
                        return;
                    }

                    // Second check: ConsultarSAT is called with session 0, and its decoded text is
                    // thrown away. Only an exception matters here, such as the DLL at
                    // C:/SAT/SAT.dll failing to load; it gets its own message and return, so it
                    // never reaches the outer catch.
                    try
                    {
                        getString(ConsultarSAT(0));
                    }
                    catch (Exception)
                    {
                        writeAnswer(stdout, prepareAnswer(comando, "Erro: EASYS@T Kryptus está conectado porém não foi possível estabelecer comunicação."));
                        return;
                    }
                    #endregion

                    #region comandos de sefaz
                    // Dispatches on the exact command name, because String.Compare without options
                    // is case-sensitive: "ativarsat" falls through to the final else. Each branch
                    // reads the JSON fields named like its import's parameters, calls the import
                    // and returns the decoded reply through prepareAnswer.
                    if (String.Compare(comando, "AtivarSAT") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        uint subComando = objeto.subComando;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string cnpj = objeto.cnpj;
                        uint cUF = objeto.cUF;

                        IntPtr ptr = AtivarSAT(numeroSessao, subComando, codigoDeAtivacao, cnpj, cUF);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }

                    else if (String.Compare(comando, "ComunicarCertificadoICPBRASIL") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string certificado = objeto.certificado;

                        IntPtr ptr = ComunicarCertificadoICPBRASIL(numeroSessao, codigoDeAtivacao, certificado);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }


                    //Comandos de venda
                    else if (String.Compare(comando, "EnviarDadosVenda") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string dadosVenda = objeto.dadosVenda;

                        IntPtr ptr = EnviarDadosVenda(numeroSessao, codigoDeAtivacao, dadosVenda);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }

                    else if (String.Compare(comando, "CancelarUltimaVenda") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string chave = objeto.chave;
                        string dadosCancelamento = objeto.dadosCancelamento;

                        IntPtr ptr = CancelarUltimaVenda(numeroSessao, codigoDeAtivacao, chave, dadosCancelamento);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    //Consultar dispositivo
                    else if (String.Compare(comando, "ConsultarSAT") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;

                        // Unlike the check above, which used session 0 and returned nothing, this
                        // branch passes the requested session number and returns the library's
                        // reply.
                        IntPtr ptr = ConsultarSAT(numeroSessao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    //Testar SAT pela sefaz
                    else if (String.Compare(comando, "TesteFimAFim") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string dadosVenda = objeto.dadosVenda;

                        IntPtr ptr = TesteFimAFim(numeroSessao, codigoDeAtivacao, dadosVenda);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    //Consultar estado do dispositivo
                    else if (String.Compare(comando, "ConsultarStatusOperacional") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;

                        IntPtr ptr = ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    //Consultar número de sessão
                    else if (String.Compare(comando, "ConsultarNumeroSessao") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        // cNumeroDeSessao is a second number read from the request, separate from
                        // numeroSessao; both are passed through unchanged.
                        uint cNumeroDeSessao = objeto.cNumeroDeSessao;

                        IntPtr ptr = ConsultarNumeroSessao(numeroSessao, codigoDeAtivacao, cNumeroDeSessao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    //Configurações do SAT
                    else if (String.Compare(comando, "ConfigurarInterfaceDeRede") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string dadosConfiguracao = objeto.dadosConfiguracao;
                        IntPtr ptr = ConfigurarInterfaceDeRede(numeroSessao, codigoDeAtivacao, dadosConfiguracao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    else if (String.Compare(comando, "AssociarAssinatura") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        string CNPJvalue = objeto.CNPJvalue;
                        string assinaturaCNPJs = objeto.assinaturaCNPJs;
                        // The field names CNPJvalue and assinaturaCNPJs must appear in the request
                        // with exactly this capitalization to be read.
                        IntPtr ptr = AssociarAssinatura(numeroSessao, codigoDeAtivacao, CNPJvalue, assinaturaCNPJs);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    else if (String.Compare(comando, "AtualizarSoftwareSAT") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        IntPtr ptr = AtualizarSoftwareSAT(numeroSessao, codigoDeAtivacao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    else if (String.Compare(comando, "ExtrairLogs") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        IntPtr ptr = ExtrairLogs(numeroSessao, codigoDeAtivacao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    //Comandos de segurança do SAT
                    else if (String.Compare(comando, "BloquearSAT") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        IntPtr ptr = BloquearSAT(numeroSessao, codigoDeAtivacao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    else if (String.Compare(comando, "DesbloquearSAT") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        IntPtr ptr = DesbloquearSAT(numeroSessao, codigoDeAtivacao);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    else if (String.Compare(comando, "TrocarCodigoDeAtivacao") == 0)
                    {
                        uint numeroSessao = objeto.numeroSessao;
                        string codigoDeAtivacao = objeto.codigoDeAtivacao;
                        uint opcao = objeto.opcao;
                        string novoCodigo = objeto.novoCodigo;
                        string confNovoCodigo = objeto.confNovoCodigo;
                        IntPtr ptr = TrocarCodigoDeAtivacao(numeroSessao, codigoDeAtivacao, opcao, novoCodigo, confNovoCodigo);
                        string resposta = getString(ptr);
                        writeAnswer(stdout, prepareAnswer(comando, resposta));
                    }
                    else
                    {
                        // Reached by any name that no branch matches, but only after both checks
                        // have passed, so an unknown command still needs a connected device whose
                        // library responds.
                        writeAnswer(stdout, prepareAnswer(comando, "Comando não encontrado"));
                    }
                    #endregion
                }
                catch (Exception)
                {
                    // comando is replaced by "" here because the failure may have happened before
                    // it was read; the exception's own message is not included in the reply.
                    writeAnswer(stdout, prepareAnswer("", "Comando mal formado. Algum parâmetro está faltando ou está nomeado incorretamente."));
                }
            }
        } // Fim da main

    } //class
} //namespace
