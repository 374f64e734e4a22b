/*
 * Calls ClassCONN methods directly and checks two things. Each answer must start with the
 * six-digit session and the expected return code, and the last two lines of
 * C:\SAT\CalsaTro_log.txt must record that call's Envio and then its Resposta. It also runs
 * ConsoleApp2.exe under Processo twice, once from the normal build output and once from a copy
 * without libsat.so, and checks the printed answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CalsaTro;
using Xunit;

namespace Testes
{
    public class ClassCONNTestes
    {
        /// <summary>
        /// Each row holds the method name expected in the log, the session number, the expected
        /// return code and a call that uses that same session.
        /// </summary>
        public static IEnumerable<object[]> Chamadas()
        {
            yield return new object[] { "GetConsultarSAT", 101, "08000", (Func<ClassCONN, string>)(sat => sat.GetConsultarSAT(101)) };
            yield return new object[] { "GetConsultarStatusOperacional", 102, "10000", (Func<ClassCONN, string>)(sat => sat.GetConsultarStatusOperacional(102, "12345678")) };
            yield return new object[] { "SetEnviarDadosVenda", 103, "06000", (Func<ClassCONN, string>)(sat => sat.SetEnviarDadosVenda(103, "12345678", "<CFe><infCFe versaoDadosEnt=\"0.07\"></infCFe></CFe>")) };
            yield return new object[] { "SetCancelarUltimaVenda", 104, "07000", (Func<ClassCONN, string>)(sat => sat.SetCancelarUltimaVenda(104, "12345678", "CFe35", "<CFeCanc/>")) };
            yield return new object[] { "SetExtrairLogs", 105, "15000", (Func<ClassCONN, string>)(sat => sat.SetExtrairLogs(105, "12345678")) };
            yield return new object[] { "SetTesteFimAFim", 106, "09000", (Func<ClassCONN, string>)(sat => sat.SetTesteFimAFim(106, "12345678", "<CFe/>")) };
        }

        [Theory]
        [MemberData(nameof(Chamadas))]
        public void ChamadaRespondeDoSatEGravaEnvioERespostaNoLog(string metodo, int sessao, string codigo, Func<ClassCONN, string> chamada)
        {
            string resposta = chamada(new ClassCONN());

            // For example, session 101 with code 08000 must produce an answer starting with
            // "000101|08000|".
            Assert.StartsWith(sessao.ToString("000000") + "|" + codigo + "|", resposta);
            // Reversing, taking two and reversing again yields the last two log lines in their
            // original order.
            string[] log = File.ReadAllLines(@"C:\SAT\CalsaTro_log.txt").Reverse().Take(2).Reverse().ToArray();
            // In the Envio line the session is unpadded and followed by an empty trailing field,
            // while the Resposta line ends with the whole answer.
            Assert.EndsWith("|" + metodo + "|Envio|" + sessao + "|", log[0]);
            Assert.EndsWith("|" + metodo + "|Resposta|" + sessao + "|" + resposta, log[1]);
        }

        [Fact]
        public void ConsoleApp2ImprimeARespostaDoConsultarSAT()
        {
            string saida = Encoding.UTF8.GetString(Processo.Executar(Processo.Saida, "ConsoleApp2.exe", new byte[0], null));

            // The whole output must be a single line, and its CR before the newline is optional.
            Match resposta = Regex.Match(saida, @"^(\d{6})\|08000\|SAT em operação\r?\n$");
            Assert.True(resposta.Success, saida);
            Assert.True(int.Parse(resposta.Groups[1].Value) < 9999);
        }

        [Fact]
        public void SemABibliotecaDoSatARespostaVemDoCatch()
        {
            string saida = Encoding.UTF8.GetString(Processo.Executar(Processo.SaidaSemLibSat(), "ConsoleApp2.exe", new byte[0], null));

            // With libsat.so absent, the printed answer starts with zeroed session and code fields
            // followed by "CSF:".
            Assert.StartsWith("000000|00000|0000|CSF:", saida);
        }
    }
}
