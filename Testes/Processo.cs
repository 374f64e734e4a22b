using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Testes
{
    /// <summary>
    /// Inicia um programa da saída do build sob o Mono, como o usuário ou o navegador o inicia.
    /// </summary>
    internal static class Processo
    {
        public static readonly string Saida = AppDomain.CurrentDomain.BaseDirectory;

        public static byte[] Executar(string pasta, string programa, byte[] entrada, string pnpEntities)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(pasta, programa) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = NovaPasta(),
            };
            info.EnvironmentVariables.Remove("PNP_ENTITIES");
            if (pnpEntities != null) info.EnvironmentVariables["PNP_ENTITIES"] = pnpEntities;

            using (var processo = Process.Start(info))
            {
                processo.StandardInput.BaseStream.Write(entrada, 0, entrada.Length);
                processo.StandardInput.Close();
                var saida = new MemoryStream();
                processo.StandardOutput.BaseStream.CopyTo(saida);
                Assert.True(processo.WaitForExit(30000));
                return saida.ToArray();
            }
        }

        /// <summary>
        /// Cópia da saída do build sem o libsat.so, para que a biblioteca do SAT não carregue.
        /// </summary>
        public static string SaidaSemLibSat()
        {
            string pasta = NovaPasta();
            foreach (string arquivo in Directory.GetFiles(Saida))
                if (Path.GetFileName(arquivo) != "libsat.so")
                    File.Copy(arquivo, Path.Combine(pasta, Path.GetFileName(arquivo)));
            return pasta;
        }

        public static string NovaPasta()
        {
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }
}
