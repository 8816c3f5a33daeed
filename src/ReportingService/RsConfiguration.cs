using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Ixdalin.CertificateTool.BisConfigurator.Common;
using System.Linq;
using System;

namespace Ixdalin.CertificateTool.BisConfigurator.ReportingService
{
    [SupportedOSPlatform("windows")]
    public class RsConfiguration
    {
        private ILogger _logger;
        public RsConfiguration(ILogger logger)
        {
            _logger = logger;
        }


        public void Configure(X509Certificate2 certificate, List<AdditionalCertificate> additionalCertificates)
        {
            try
            {
                _logger.LogInformation("BisConfiguration: Starting Reporting service configuration");
                // The constructor connects to WMI and throws when no matching instance exists,
                // which ends the whole configuration.
                RsWmiConfig wmiConfig = new RsWmiConfig(_logger);
                // Empty when the value is missing, which aborts through the exception below.
                string rsurl = (string)Registry.GetValue(AppConstants.RootRegistryKey, AppConstants.RSUrlKey, string.Empty);
                if (rsurl == string.Empty)
                {
                    throw new Exception("BisConfiguration: No Report webservice url found in registry");
                }

                RsHelper rsHelper = new RsHelper();
                // The helper also writes the rewritten URL back to the registry.
                rsurl = rsHelper.SetReportingServiceUrlToHttpsInRegistry(rsurl, certificate.GetNameInfo(X509NameType.SimpleName, false));
                string url = "https://" + rsurl.Split('/')[2];

                // Read before any change; application[i] and certificateHash[i] describe the same
                // existing binding.
                var sslBindings = wmiConfig.ListSSLCertificateBindings(AppConstants.EnglishLcid);
                var applicationNames = sslBindings.application;
                var hashCertificate = sslBindings.certificateHash;

                string webServiceName = "ReportServerWebService";
                string webPortalName = "ReportServerWebApp";
                var webAppNames = wmiConfig.GetApplications();
                // Case-insensitive lookup: ReportServerWebApp is kept when present, ReportManager
                // is used otherwise, and if neither exists only an error is logged and
                // ReportServerWebApp stays.
                if (webAppNames.Where(x => x.ToLower() == "ReportServerWebApp".ToLower()).FirstOrDefault() == null)
                {
                    if (webAppNames.Where(x => x.ToLower() == "ReportManager".ToLower()).FirstOrDefault() != null)
                    {
                        webPortalName = "ReportManager";
                    }
                    else
                    {
                        _logger.LogError("No webportal app name matches or found");
                    }

                }

                var reservedUrlStrings = wmiConfig.GetReservedUrlString();

                // Every reserved URL is removed from both applications; removal from the one that
                // does not own it just logs an error in RemoveURL.
                foreach (var str in reservedUrlStrings)
                {
                    wmiConfig.RemoveURL(webServiceName, str, AppConstants.EnglishLcid);
                    wmiConfig.RemoveURL(webPortalName, str, AppConstants.EnglishLcid);
                }

                // DNS names of this certificate and of the additional certificates.
                var alternateDomainNames = CertificateHelper.GetSubjectAlternativeDnsNames(certificate, additionalCertificates);
                foreach (var str in alternateDomainNames)
                {
                    string alternateUrl = "https://" + str + ":" + AppConstants.ReportingServicesPort;
                    wmiConfig.RemoveURL(webPortalName, alternateUrl, AppConstants.EnglishLcid);
                    wmiConfig.RemoveURL(webServiceName, alternateUrl, AppConstants.EnglishLcid);
                }

                // Clears any reservation of the target URL so the reservations below start from a
                // clean state.
                wmiConfig.RemoveURL(webServiceName, url, AppConstants.EnglishLcid);
                wmiConfig.RemoveURL(webPortalName, url, AppConstants.EnglishLcid);
                _logger.LogInformation("BisConfiguration: Removed existing url");

                // Bound by the hash array, indexing the parallel application array.
                for (int i = 0; i < hashCertificate.Length; i++)
                {
                    wmiConfig.RemoveSSLCertificateBindings(applicationNames[i], hashCertificate[i], AppConstants.RsIPAddress, AppConstants.ReportingServicesPort, AppConstants.EnglishLcid);
                    _logger.LogInformation("BisConfiguration: Removed existing binding for " + applicationNames[i] + " ");
                }

                wmiConfig.SetReserveURL(webServiceName, url, AppConstants.EnglishLcid);
                wmiConfig.SetReserveURL(webPortalName, url, AppConstants.EnglishLcid);

                foreach (var str in alternateDomainNames)
                {
                    string alternateUrl = "https://" + str + ":" + AppConstants.ReportingServicesPort;
                    // Skipped only when the text equals url ignoring case, so the base URL is not
                    // reserved twice.
                    if (alternateUrl.ToLower() != url.ToLower())
                    {
                        wmiConfig.SetReserveURL(webPortalName, alternateUrl, AppConstants.EnglishLcid);
                        wmiConfig.SetReserveURL(webServiceName, alternateUrl, AppConstants.EnglishLcid);
                    }

                }

                // The thumbprint is passed lowercase; both applications get a binding on the same
                // address and port.
                wmiConfig.CreateSSLCertificateBinding(webServiceName, certificate.Thumbprint.ToLower(), AppConstants.RsIPAddress, AppConstants.ReportingServicesPort, AppConstants.EnglishLcid);
                _logger.LogInformation("BisConfiguration: created SSL binding for " + webServiceName + " ");
                wmiConfig.CreateSSLCertificateBinding(webPortalName, certificate.Thumbprint.ToLower(), AppConstants.RsIPAddress, AppConstants.ReportingServicesPort, AppConstants.EnglishLcid);
                _logger.LogInformation("BisConfiguration: created SSL binding for " + webPortalName + " ");

                // Removed last, after the https reservations and bindings exist.
                wmiConfig.RemoveURL(webServiceName, AppConstants.RsUrlToRemove, AppConstants.EnglishLcid);
                wmiConfig.RemoveURL(webPortalName, AppConstants.RsUrlToRemove, AppConstants.EnglishLcid);
                _logger.LogInformation("BisConfiguration: Reporting service configuration done");
            }
            catch (Exception ex)
            {
                _logger.LogError(" Error while configuring reporting service, Error: " + ex.ToString());
            }

        }
    }
}
