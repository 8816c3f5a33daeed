using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Ixdalin.CertificateTool.BisConfigurator.ReportingService
{
    [SupportedOSPlatform("windows")]
    public class RsHelper
    {
        public int GetInstalledNamespaceVersion()
        {
            // A missing value yields 0, which selects the older instance-name lookup below.
            return Convert.ToInt32(Registry.GetValue(AppConstants.RootRegistryKey, AppConstants.RSVersionKey , 0));
        }

        /// <summary>
        /// From namespace version 14 on, the instance name is always "SSRS". Older versions need
        /// the registry value.
        /// </summary>
        public string GetDbInstanceName()
        {
            string reportingServicesInstanceName = string.Empty;
            if (GetInstalledNamespaceVersion() >= 14)
            {
                reportingServicesInstanceName = AppConstants.SSRS;
            }
            else
            {
                reportingServicesInstanceName = (string)Registry.GetValue(AppConstants.RootRegistryKey, AppConstants.RsInstanceNameKey, AppConstants.SSRS);
                // The default "SSRS" doubles as the "missing" marker, so a real older instance
                // named SSRS is also rejected.
                if (reportingServicesInstanceName == AppConstants.SSRS)
                {
                    //registry value Error
                    throw new Exception("No value found for registry key " + AppConstants.RsInstanceNameKey);
                }
            }

            return reportingServicesInstanceName;
        }

        /// <summary>
        /// Lowercases the URL, switches to https, swaps the host and maps port 80 to 443. The
        /// result is written to the registry.
        /// </summary>
        public string SetReportingServiceUrlToHttpsInRegistry(string url, string hostName)
        {
            url = url.ToLower();
            if (!url.StartsWith(AppConstants.HttpsProtocol))
            {
                // Replaces every "http", not just the scheme, so any later "http" in the path also
                // changes.
                url = url.ToLower().Replace(AppConstants.HttpProtocol, AppConstants.HttpsProtocol);
            }

            if (!string.IsNullOrEmpty(hostName))
            {
                var serverAddress = url.Split('/')[2];
                //Split the port number
                if (serverAddress.Contains(':'))
                {
                    serverAddress = serverAddress.Split(':')[0];
                }

                if (serverAddress.ToLower() != hostName.ToLower())
                {
                    // Only the host after "//" is replaced, not the same text in the path.
                    int hostStart = url.IndexOf("//") + 2;
                    url = url.Remove(hostStart, serverAddress.Length).Insert(hostStart, hostName);
                }
            }

            // Only a port of exactly 80 after the host is mapped, so 8080 stays 8080.
            url = Regex.Replace(url, "^([^/]*//[^/]*)" + AppConstants.PortString + "(?=/|$)", "$1" + AppConstants.SecurePortString);
            Registry.SetValue(AppConstants.RootRegistryKey, AppConstants.RSUrlKey, url);
            return url;
        }
    }
}
