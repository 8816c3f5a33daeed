using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.BisConfigurator;
using Ixdalin.CertificateTool.NuGet;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

// STUBS_MACHINE is process-wide, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A new stand-in machine folder that STUBS_MACHINE points at, with a self-signed certificate
    /// for CertificateHost in LocalMachine/My.
    /// </summary>
    internal sealed class Machine
    {
        public const string CertificateHost = "bis.example.com";
        public const string PlatformKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Security Systems\Platform";
        public const string CertificateKey = PlatformKey + @"\Certificate";

        public Machine()
        {
            Folder = Directory.CreateTempSubdirectory("machine").FullName;
            Environment.SetEnvironmentVariable("STUBS_MACHINE", Folder);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + CertificateHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            Write("LocalMachine/My/bis.pem", Certificate.ExportCertificatePem());
        }

        public string Folder { get; }

        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// The registry, as an object per full key name.
        /// </summary>
        public JObject Registry
        {
            get => File.Exists(Path.Combine(Folder, "registry.json")) ? JObject.Parse(Read("registry.json")) : new JObject();
            set => Write("registry.json", value.ToString());
        }

        /// <summary>
        /// Sets one value of a registry key, adding the key when it is missing.
        /// </summary>
        public void SetRegistryValue(string key, string name, string value)
        {
            var registry = Registry;
            registry[key] ??= new JObject();
            registry[key][name] = value;
            Registry = registry;
        }

        /// <summary>
        /// A certificate configuration whose Building Integration System certificate lists these
        /// users and these dns names.
        /// </summary>
        public static CertificateConfiguration Configuration(string[] allowedUsers, params string[] dnsNames)
        {
            var certificate = new AdditionalCertificate
            {
                Name = "Building Integration System",
                AllowedUsers = allowedUsers.ToList(),
                SubjectAlternativeNames = dnsNames.Select(n => new SubjectAlternativeName { Type = "dns", Value = n }).ToList()
            };
            return new CertificateConfiguration { AdditionalCertificates = { certificate } };
        }

        public static void PreExecution(CertificateConfiguration configuration)
        {
            ICertificateConfigurator configurator = new Configurator();
            configurator.PreExecution(NullLogger.Instance, configuration);
        }

        public static void PostExecution(CertificateConfiguration configuration)
        {
            ICertificateConfigurator configurator = new Configurator();
            configurator.PostExecution(NullLogger.Instance, configuration);
        }

        public void Write(string name, string text)
        {
            var path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string name) => File.ReadAllText(Path.Combine(Folder, name));

        /// <summary>
        /// Every file of the machine folder with its text.
        /// </summary>
        public Dictionary<string, string> Files() => Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
    }
}
