// Stand-in for the Windows certificate stores, compiled into the plug-in where the OS is not
// Windows. A store holds the certificate files (DER or PEM) in the folder
// <StoreLocation>/<StoreName> of the stand-in machine folder, such as LocalMachine/My.
using System;
using System.IO;

namespace System.Security.Cryptography.X509Certificates
{
    internal sealed class X509Store : IDisposable
    {
        private readonly string _folder;

        public X509Store(StoreName storeName, StoreLocation storeLocation)
        {
            _folder = Path.Combine(Environment.GetEnvironmentVariable("STUBS_MACHINE") ?? Directory.GetCurrentDirectory(), storeLocation.ToString(), storeName.ToString());
        }

        public X509Certificate2Collection Certificates { get; } = new X509Certificate2Collection();

        public void Open(OpenFlags flags)
        {
            if (Directory.Exists(_folder))
            {
                foreach (var file in Directory.GetFiles(_folder))
                {
                    Certificates.Add(X509CertificateLoader.LoadCertificateFromFile(file));
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
