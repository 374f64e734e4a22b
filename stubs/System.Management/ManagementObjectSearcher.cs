// Stand-in do WMI (System.Management), serviço do Windows que estas máquinas não têm. Só o que o
// ChromeExtensionHost chama: a consulta de Win32_PnPEntity é respondida com o arquivo cujo
// caminho está na variável de ambiente PNP_ENTITIES, uma entidade por linha no formato
// DeviceID|PNPDeviceID|Description; sem esse arquivo, nenhuma entidade é listada.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var entidades = new List<ManagementObject>();
            string arquivo = Environment.GetEnvironmentVariable("PNP_ENTITIES");
            if (!String.IsNullOrEmpty(arquivo) && File.Exists(arquivo))
            {
                foreach (string linha in File.ReadAllLines(arquivo))
                {
                    string[] campos = linha.Split('|');
                    if (campos.Length == 3)
                        entidades.Add(new ManagementObject(campos[0], campos[1], campos[2]));
                }
            }
            return new ManagementObjectCollection(entidades);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> entidades;

        internal ManagementObjectCollection(List<ManagementObject> entidades)
        {
            this.entidades = entidades;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return entidades.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> propriedades = new Dictionary<string, object>();

        internal ManagementObject(string deviceID, string pnpDeviceID, string description)
        {
            propriedades["DeviceID"] = deviceID;
            propriedades["PNPDeviceID"] = pnpDeviceID;
            propriedades["Description"] = description;
        }

        public object GetPropertyValue(string propertyName)
        {
            return propriedades[propertyName];
        }
    }
}
