using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Ixdalin.CertificateTool.NuGet.Configuration;

namespace Ixdalin.CertificateTool.BisConfigurator.Common
{
    /// <summary>
    /// This class is used to configure the certificate.
    /// </summary>
    public class CertificateHelper
    {
        /// <summary>
        /// This method gets the certificate from the personal store.
        /// </summary>
        /// <param name="thumbprint">string</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 GetCertificateFromPersonalStore(string thumbprint)
        {
            X509Certificate2 certificate = null;

            // The local machine store is used because the server binding reads certificates from
            // there, not from a user store.
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                // The last argument is false, so expired or untrusted certificates are returned as
                // well. Thumbprint matching is exact, so hidden characters or spaces in the string
                // give no match.
                X509Certificate2Collection storecollection = store.Certificates.Find(
                    X509FindType.FindByThumbprint, thumbprint, false);

                if (storecollection.Count > 0)
                {
                    // If several certificates match, the first one is returned; null means nothing
                    // was found.
                    certificate = storecollection[0];
                }
            }
            return certificate;
        }

        /// <summary>
        /// This method gets the subject alternative names from the certificate.
        /// </summary>
        /// <param name="certificate">certificate</param>
        /// <param name="additionalCertificates">additional certificates</param>
        /// <returns>list of dns names</returns>
        public static List<string> GetSubjectAlternativeDnsNames(X509Certificate2 certificate, List<AdditionalCertificate> additionalCertificates)
        {
            List<string> dnsNames = new List<string>();

            try
            {
                //check whether certificate has additional certificates. only BIS certificates are supporting additional certificates.
                AdditionalCertificate bisCertificate = additionalCertificates.Find(c => c.Name == "Building Integration System");

                if (bisCertificate != null)
                {
                    // Type matching is case-sensitive, so only a lower-case "dns" type is counted;
                    // a null name list gives no names.
                    IEnumerable<SubjectAlternativeName> dnsSanList = bisCertificate.SubjectAlternativeNames?.Where(san => san.Type == "dns");
                    if (dnsSanList != null)
                    {
                        foreach (SubjectAlternativeName san in dnsSanList)
                        {
                            dnsNames.Add(san.Value);
                        }
                    }
                }
            }
            //no sans found.
            catch (Exception)
            {

            }

            // The caller gets an empty list, never null, when no DNS names are found.
            return dnsNames;
        }
    }
}
