// Stand-in for the certificate tool's contract package, written from the plug-in's callers.
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;

namespace Ixdalin.CertificateTool.NuGet
{
    /// <summary>
    /// A plug-in that the certificate tool calls before and after it rolls certificates out.
    /// </summary>
    public interface ICertificateConfigurator
    {
        void PreExecution(ILogger logger, CertificateConfiguration configuration);

        void PostExecution(ILogger logger, CertificateConfiguration configuration);
    }
}
