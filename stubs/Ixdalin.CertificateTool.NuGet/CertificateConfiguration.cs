// Stand-in for the certificate tool's contract package, written from the plug-in's callers.
using System.Collections.Generic;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    /// <summary>
    /// The certificates that the tool rolls out.
    /// </summary>
    public class CertificateConfiguration
    {
        public List<AdditionalCertificate> AdditionalCertificates { get; set; } = new List<AdditionalCertificate>();
    }

    public class AdditionalCertificate
    {
        public string Name { get; set; }

        public List<string> AllowedUsers { get; set; } = new List<string>();

        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; } = new List<SubjectAlternativeName>();
    }

    public class SubjectAlternativeName
    {
        public string Type { get; set; }

        public string Value { get; set; }
    }
}
