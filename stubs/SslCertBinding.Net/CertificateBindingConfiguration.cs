// Stand-in for HTTP.sys's SSL bindings, a part of Windows. The bindings are kept in sslcert.json
// in the stand-in machine folder: [{"IpPort": "0.0.0.0:443", "Thumbprint": "..."}].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace SslCertBinding.Net
{
    public interface ICertificateBindingConfiguration
    {
        CertificateBinding[] Query(IPEndPoint ipPort);

        void Delete(IPEndPoint ipPort);
    }

    /// <summary>
    /// One SSL binding of HTTP.sys: an endpoint and the thumbprint of its certificate.
    /// </summary>
    public class CertificateBinding
    {
        public string IpPort { get; set; }

        public string Thumbprint { get; set; }
    }

    public class CertificateBindingConfiguration : ICertificateBindingConfiguration
    {
        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("STUBS_MACHINE") ?? Directory.GetCurrentDirectory(), "sslcert.json");

        public CertificateBinding[] Query(IPEndPoint ipPort)
        {
            return Load().Where(b => b.IpPort == ipPort.ToString()).ToArray();
        }

        public void Delete(IPEndPoint ipPort)
        {
            var bindings = Load();
            bindings.RemoveAll(b => b.IpPort == ipPort.ToString());
            File.WriteAllText(FilePath, JsonSerializer.Serialize(bindings, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static List<CertificateBinding> Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<CertificateBinding>>(File.ReadAllText(FilePath)) : new List<CertificateBinding>();
        }
    }
}
