/*
 * Rewrites BIS service configuration to use HTTPS endpoints. Configure first loads the
 * installation path from the registry into _bisInstallationPath, which every later step prefixes
 * onto its relative file paths, so it must run before them. It then appends this machine's https
 * origins to the identity service's CORS setting, rewrites URL entries in the API and push
 * notification JSON settings and in the WCF server config to the certificate's host name, and
 * updates the BisHost setting of the configuration browser. File and configuration errors are not
 * caught here and reach the caller.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.BisConfigurator.Common;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Linq;
using System.Configuration;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Ixdalin.CertificateTool.BisConfigurator.Iis
{
    [SupportedOSPlatform("windows")]
    public class EndpointConfiguration
    {
        private ILogger _logger;
        /// <summary>
        /// Empty until Configure reads the registry; the private methods depend on it being set.
        /// </summary>
        private string _bisInstallationPath = string.Empty;
        public EndpointConfiguration(ILogger logger)
        {
            _logger = logger;
        }

        public void Configure(X509Certificate2 certificate)
        {
            _logger.LogInformation("BisConfiguration: Starting endpoint configuration");

            // The default applies only when the value is missing from an existing key; the path is
            // concatenated with relative paths, so it needs a trailing backslash.
            _bisInstallationPath = (string)Registry.GetValue(AppConstants.RootRegistryKey, AppConstants.InstallationPath, @"c:\mgts\");

            UpdateAmsUrlInIdpCors();
            // The certificate's simple subject name becomes the host in every rewritten URL.
            string hostname = certificate.GetNameInfo(X509NameType.SimpleName, false);
            UpdateEndpointsInConfigFiles(hostname);
            SetUrlInConfigBrowser(hostname);
            _logger.LogInformation("BisConfiguration: endpoint configuration done");
        }


        private void UpdateAmsUrlInIdpCors()
        {
            // The CORS origins use this machine's DNS host name, not the certificate name.
            string hostName = Dns.GetHostName();
            string amsReplacementHost1 = "https://" + hostName + ":5706";
            string amsReplacementHost2 = "https://" + hostName + ":50002";
            string pathname = _bisInstallationPath + AppConstants.BISIdServiceAppSettings;
            string replacementString1 = amsReplacementHost1 + "," + amsReplacementHost2;
            string keyToReplace = "AllowedCorsOrigins";
            // The key is split on '.' into a path list, here a single segment; the two origins are
            // joined with a comma and ',' is passed as the separator.
            var result = JsonFileHelper.AppendJson(File.ReadAllText(pathname), keyToReplace.Split(".").ToList(), replacementString1, ",");

            File.WriteAllText(pathname, result);

            _logger.LogInformation("BisConfiguration: Ams url updated in idp cors");
        }

        private void UpdateEndpointsInConfigFiles(string hostname)
        {
            List<string> pathList = new List<string>
            {
                _bisInstallationPath + AppConstants.BISAPIServiceAppSettings,
                _bisInstallationPath + AppConstants.BISPushNotificationServiceAppSettings,
                _bisInstallationPath + AppConstants.BisClientProxyWcfServerConfig
            };

            foreach (var pathname in pathList)
            {
                var fileContent = File.ReadAllText(pathname);
                if (!pathname.Contains(AppConstants.BisClientProxyWcfServerConfig))
                {
                    // Matches every whole line where URL is a standalone token between non-word
                    // characters, as in "URL": so the whole line is replaced, while PushServiceURL
                    // does not match because a letter precedes URL.
                    Regex rxUrl = new Regex(@"^.*\WURL\W.*$", RegexOptions.Multiline);
                    // The replacement ends with a comma, so it assumes another JSON property
                    // follows the URL entry.
                    var result = rxUrl.Replace(fileContent, "\t\"URL\": \"https://" + hostname + "/BisIdService\",");
                    File.WriteAllText(pathname, result);
                }
                else
                {
                    // The three keys are replaced one after another on the same text, each result
                    // chained into the next, so the file finally holds all three.
                    Regex rxPushService = new Regex(@"^.*\WPushServiceURL\W.*$", RegexOptions.Multiline);
                    var result = rxPushService.Replace(fileContent, "\t<add key=\"PushServiceURL\" value=\"https://" + hostname + "/BISAPIService/Hubs/PushClient\" /> ");
                    File.WriteAllText(pathname, result);

                    Regex rxIdService = new Regex(@"^.*\WIdServiceURL\W.*$", RegexOptions.Multiline);
                    result = rxIdService.Replace(result, "\t<add key=\"IdServiceURL\" value=\"https://" + hostname + "/BISIdService/connect/token\" /> ");
                    File.WriteAllText(pathname, result);


                    Regex rxPNService = new Regex(@"^.*\WPNServiceURL\W.*$", RegexOptions.Multiline);
                    result = rxPNService.Replace(result, "\t<add key=\"PNServiceURL\" value=\"https://" + hostname + "/BISPushNotificationService/api\" /> ");
                    File.WriteAllText(pathname, result);
                }
            }
            _logger.LogInformation("BisConfiguration: endpoint updated in api's");

            SetUrlInConfigBrowser(hostname);
        }

        private void SetUrlInConfigBrowser(string hostName)
        {
            if (!File.Exists(_bisInstallationPath + AppConstants.IxdalinSTBisConfigurationBrowser))
            {
                _logger.LogInformation("BisConfiguration: no file exist in path: " + _bisInstallationPath + AppConstants.IxdalinSTBisConfigurationBrowser);
                return;
            }
            string uri = string.Empty;
            string key = AppConstants.BisHost;

            Configuration config = ConfigurationManager.OpenExeConfiguration(_bisInstallationPath + AppConstants.IxdalinSTBisConfigurationBrowser);

            if (config.AppSettings.Settings[key] != null)
            {
                uri = config.AppSettings.Settings[key].Value;
                // A numbered placeholder such as {0} is filled with the host name; otherwise only
                // the host of the existing URI is replaced.
                if (Regex.IsMatch(uri, @"{\d+}"))
                {
                    uri = string.Format(uri, hostName);
                }
                else
                {
                    // UriBuilder keeps the scheme, port and path of the stored URI and swaps only
                    // the host.
                    UriBuilder builder = new UriBuilder(uri)
                    {
                        Host = hostName
                    };
                    uri = builder.Uri.AbsoluteUri;
                }

                // Parses the result only to throw on an invalid URI before anything is saved.
                _ = new Uri(uri);

                config.AppSettings.Settings[key].Value = uri;
            }
            else
            {
                // A missing key is added with an https root URL on the host name.
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement(key, "https://" + hostName + "/"));
            }
            // Writes the settings back to the configuration file of that executable.
            config.Save();

            _logger.LogInformation("BisConfiguration: endpoint updated in cobro config");
        }
    }
}
