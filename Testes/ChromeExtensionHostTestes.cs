/*
 * Runs ChromeExtensionHost.exe as a separate process and talks to it over standard input and
 * output, with each message framed by a 4-byte length prefix. Perguntar frames a JSON request,
 * checks the reply's frame and returns its text. ComDispositivo writes a device list into a fresh
 * folder, and Processo passes that file to the host through PNP_ENTITIES. The tests cover valid
 * commands, an unknown command and malformed requests. They also cover the host running with no
 * device listed and running from a build copy without libsat.so.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Testes
{
    public class ChromeExtensionHostTestes
    {
        private static string Perguntar(string mensagem, string pasta, string pnpEntities)
        {
            byte[] corpo = Encoding.UTF8.GetBytes(mensagem);
            // The 4-byte prefix holds the body length in host byte order, built with BitConverter,
            // followed by the UTF-8 body.
            byte[] saida = Processo.Executar(pasta, "ChromeExtensionHost.exe", BitConverter.GetBytes(corpo.Length).Concat(corpo).ToArray(), pnpEntities);
            // The reply uses the same framing, so its first four bytes must equal the count of
            // bytes that follow them.
            Assert.Equal(saida.Length - 4, BitConverter.ToInt32(saida, 0));
            return Encoding.UTF8.GetString(saida, 4, saida.Length - 4);
        }

        private static string ComDispositivo()
        {
            string arquivo = Path.Combine(Processo.NovaPasta(), "pnp_entities.txt");
            // Each line is DeviceID|PNPDeviceID|Description. The second entry has the EASYS@T
            // description that the host looks for, and the hub line is a device that must not
            // match.
            File.WriteAllLines(arquivo, new[] {
                @"USB\ROOT_HUB30\4&1|USB\ROOT_HUB30\4&1|Hub raiz USB",
                @"USB\VID_04B4&PID_0033\1|USB\VID_04B4&PID_0033\1|EASYS@T" });
            return arquivo;
        }

        private static string Perguntar(string mensagem)
        {
            return Perguntar(mensagem, Processo.Saida, ComDispositivo());
        }

        private static string Resposta(string comando, string texto)
        {
            // Serializes with Formatting.None so the expected text matches the host's compact
            // reply, because the tests compare strings exactly.
            return new JObject { ["comando"] = comando, ["resposta"] = new JArray(texto) }.ToString(Newtonsoft.Json.Formatting.None);
        }

        [Theory]
        [InlineData("AtivarSAT", "04000", @"""subComando"":1,""codigoDeAtivacao"":""12345678"",""cnpj"":""11222333000181"",""cUF"":35")]
        [InlineData("ComunicarCertificadoICPBRASIL", "05000", @"""codigoDeAtivacao"":""12345678"",""certificado"":""MIIC""")]
        [InlineData("EnviarDadosVenda", "06000", @"""codigoDeAtivacao"":""12345678"",""dadosVenda"":""<CFe/>""")]
        [InlineData("CancelarUltimaVenda", "07000", @"""codigoDeAtivacao"":""12345678"",""chave"":""CFe35"",""dadosCancelamento"":""<CFeCanc/>""")]
        [InlineData("ConsultarSAT", "08000", "")]
        [InlineData("TesteFimAFim", "09000", @"""codigoDeAtivacao"":""12345678"",""dadosVenda"":""<CFe/>""")]
        [InlineData("ConsultarStatusOperacional", "10000", @"""codigoDeAtivacao"":""12345678""")]
        [InlineData("ConsultarNumeroSessao", "11000", @"""codigoDeAtivacao"":""12345678"",""cNumeroDeSessao"":41")]
        [InlineData("ConfigurarInterfaceDeRede", "12000", @"""codigoDeAtivacao"":""12345678"",""dadosConfiguracao"":""<config/>""")]
        [InlineData("AssociarAssinatura", "13000", @"""codigoDeAtivacao"":""12345678"",""CNPJvalue"":""1122233300018111222333000181"",""assinaturaCNPJs"":""QUJD""")]
        [InlineData("AtualizarSoftwareSAT", "14000", @"""codigoDeAtivacao"":""12345678""")]
        [InlineData("ExtrairLogs", "15000", @"""codigoDeAtivacao"":""12345678""")]
        [InlineData("BloquearSAT", "16000", @"""codigoDeAtivacao"":""12345678""")]
        [InlineData("DesbloquearSAT", "17000", @"""codigoDeAtivacao"":""12345678""")]
        [InlineData("TrocarCodigoDeAtivacao", "18000", @"""codigoDeAtivacao"":""12345678"",""opcao"":1,""novoCodigo"":""87654321"",""confNovoCodigo"":""87654321""")]
        public void ComandoRespondeComARespostaDoSatSeparada(string comando, string codigo, string parametros)
        {
            // For ConsultarSAT, which has no parameters, the request is
            // {"comando":"ConsultarSAT","numeroSessao":42}. The comma is only added when
            // parameters follow.
            JObject resposta = JObject.Parse(Perguntar(@"{""comando"":""" + comando + @""",""numeroSessao"":42" + (parametros == "" ? "" : ",") + parametros + "}"));

            Assert.Equal(comando, (string)resposta["comando"]);
            // Session 42 comes back zero-padded to six digits as "000042", followed by the SAT
            // return code for that command.
            Assert.Equal(new[] { "000042", codigo }, resposta["resposta"].Select(r => (string)r).Take(2));
            // The reply array must have exactly three elements, and the third is not checked.
            Assert.Equal(3, resposta["resposta"].Count());
        }

        [Fact]
        public void ComandoDesconhecidoNaoEEncontrado()
        {
            Assert.Equal(Resposta("LerSAT", "Comando não encontrado"), Perguntar(@"{""comando"":""LerSAT"",""numeroSessao"":1}"));
        }

        /// <summary>
        /// The three cases are text that is not JSON, EnviarDadosVenda without dadosVenda, and a
        /// negative numeroSessao, which the checked uint conversion rejects. All of them must come
        /// back with an empty comando.
        /// </summary>
        [Theory]
        [InlineData("isto não é JSON")]
        [InlineData(@"{""comando"":""EnviarDadosVenda"",""numeroSessao"":1,""codigoDeAtivacao"":""12345678""}")]
        [InlineData(@"{""comando"":""ConsultarSAT"",""numeroSessao"":-1}")]
        public void MensagemMalFormadaRespondeSemComando(string mensagem)
        {
            Assert.Equal(Resposta("", "Comando mal formado. Algum parâmetro está faltando ou está nomeado incorretamente."), Perguntar(mensagem));
        }

        [Fact]
        public void SemODispositivoNaoEstaConectado()
        {
            // Passing null makes Processo remove PNP_ENTITIES, so the device query lists no
            // entities.
            Assert.Equal(Resposta("ConsultarSAT", "Erro: EASYS@T Kryptus não conectado."),
                Perguntar(@"{""comando"":""ConsultarSAT"",""numeroSessao"":1}", Processo.Saida, null));
        }

        [Fact]
        public void SemABibliotecaDoSatNaoHaComunicacao()
        {
            // The device is listed, but the program runs from a build copy that lacks libsat.so.
            Assert.Equal(Resposta("ConsultarSAT", "Erro: EASYS@T Kryptus está conectado porém não foi possível estabelecer comunicação."),
                Perguntar(@"{""comando"":""ConsultarSAT"",""numeroSessao"":1}", Processo.SaidaSemLibSat(), ComDispositivo()));
        }
    }
}
