/*
 * Implements the pre- and post-execution hooks that apply the BIS certificate. PreExecution makes
 * sure the certificate registry key and its thumbprint values exist, plus log and https settings
 * when IIS is in use. PostExecution reads the BIS thumbprint from that key, loads the certificate
 * from the personal store and uses it to configure IIS, the report server when it runs on this
 * machine, and the service endpoint files. Both hooks choose the IIS steps by whether any
 * additional certificate lists IIS_IUSRS as an allowed user. Each hook logs and swallows every
 * exception, so a failure skips the remaining steps but never reaches the caller.
 */
using System;
using System.Linq;
using Ixdalin.CertificateTool.NuGet;
using Ixdalin.CertificateTool.NuGet.Configuration;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Ixdalin.CertificateTool.BisConfigurator.Iis;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.BisConfigurator.Common;
using Microsoft.Win32;
using Ixdalin.CertificateTool.BisConfigurator.ReportingService;

namespace Ixdalin.CertificateTool.BisConfigurator
{
    [SupportedOSPlatform("windows")]
    public class Configurator : ICertificateConfigurator
    {
        public void PostExecution(ILogger logger, CertificateConfiguration configuration)
        {
            try
            {
                // GetValue returns the empty-string default when the value is absent, and
                // PreExecution creates the value empty, so an empty string means no thumbprint has
                // been stored yet.
                string thumbprint = (string)Registry.GetValue(AppConstants.CertificateRegistryKey, AppConstants.BisCertKey, string.Empty);
                if (thumbprint == string.Empty)
                {
                    logger.LogInformation("BisConfiguration: No certificate thumbprint found in registry");
                }
                else
                {
                    // Looks the thumbprint up in the personal store; a null result only logs and
                    // skips all configuration.
                    var bisCertificate = CertificateHelper.GetCertificateFromPersonalStore(thumbprint);
                    if (bisCertificate == null)
                    {
                        logger.LogInformation("BisConfiguration: No certificate found in personal store with thumprint: " + thumbprint + " ");
                    }
                    else
                    {
                        // iisUsersNotAllowed is true only when no additional certificate lists IIS_IUSRS,
                        // so the web server and endpoint steps run only when at least one does.
                        bool iisUsersNotAllowed = configuration.AdditionalCertificates.Find(c => c.AllowedUsers.Contains(AppConstants.IISIUSRS)) == null;
                        if (!iisUsersNotAllowed)
                        {
                            var iisConfig = new IisConfiguration(logger);
                            // IIS is configured before the report server and the endpoint files,
                            // and only when IIS_IUSRS is allowed.
                            iisConfig.Configure(bisCertificate);
                        }

                        string reportingServerName = (string)Registry.GetValue(AppConstants.RootRegistryKey, AppConstants.RSServerNameKey, string.Empty);

                        if (reportingServerName == string.Empty)
                        {
                            logger.LogInformation($"BisConfiguration: No reporting server name found in registry : {AppConstants.RootRegistryKey}\\{AppConstants.RSServerNameKey} ");
                        }
                        else
                        {
                            // Case-insensitive match against this machine's name; a report server
                            // on another machine is left untouched.
                            if (reportingServerName.ToLower() == Environment.MachineName.ToLower())
                            {
                                if (iisUsersNotAllowed)
                                {
                                    var binding = new CertificateBinding();
                                    // Without IIS in use, any existing HTTP.sys SSL binding on the
                                    // Declares endpoint is deleted before the report server
                                    // creates its own bindings.
                                    binding.RemoveBinding(Declares.IP_ADDRESS_ZERO, Declares.HTTPS_PORT);
                                }

                                var rsConfig = new RsConfiguration(logger);
                                // The additional certificates are passed so their DNS names are
                                // reserved as report server URLs too.
                                rsConfig.Configure(bisCertificate, configuration.AdditionalCertificates);
                            }
                            else
                            {
                                logger.LogInformation($"BisConfiguration: Reporting service is in remote, no configuration done for reporting service");
                            }

                        }

                        if (!iisUsersNotAllowed)
                        {
                            var endpointConfig = new EndpointConfiguration(logger);
                            // Rewrites the service config files to the certificate's host name;
                            // runs last.
                            endpointConfig.Configure(bisCertificate);
                        }
                    }
                }
                logger.LogInformation($"BisConfiguration: This PostExecution completed.");
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace.
                logger.LogError(ex.ToString());
            }
        }

        public void PreExecution(ILogger logger, CertificateConfiguration configuration)
        {
            try
            {
                // Same IIS_IUSRS test as in PostExecution.
                bool iisUsersNotAllowed = configuration.AdditionalCertificates.Find(c => c.AllowedUsers.Contains(AppConstants.IISIUSRS)) == null;
                // Opened writable because missing values are written below; created if the key
                // itself is absent.
                var baseRegistryKey = Registry.LocalMachine.OpenSubKey(AppConstants.CertificateSubKey, true);

                if (baseRegistryKey == null)
                {
                    baseRegistryKey = Registry.LocalMachine.CreateSubKey(AppConstants.CertificateSubKey, true);
                    logger.LogInformation($"Registry path '{AppConstants.CertificateSubKey}' not found so created");
                }

                // Each value is written only when missing, so existing thumbprints are never
                // overwritten; new ones start empty, which PostExecution treats as no certificate.
                if (baseRegistryKey.GetValue(AppConstants.RootCertKey) == null)
                {
                    baseRegistryKey.SetValue(AppConstants.RootCertKey, string.Empty);
                    logger.LogInformation($"Registry key '{AppConstants.RootCertKey}' not found so created");
                }

                if (baseRegistryKey.GetValue(AppConstants.BisCertKey) == null)
                {
                    baseRegistryKey.SetValue(AppConstants.BisCertKey, string.Empty);
                    logger.LogInformation($"Registry path '{AppConstants.BisCertKey}' not found so created");
                }

                if (baseRegistryKey.GetValue(AppConstants.BisOpcUaCertKey) == null)
                {
                    baseRegistryKey.SetValue(AppConstants.BisOpcUaCertKey, string.Empty);
                    logger.LogInformation($"Registry path '{AppConstants.BisOpcUaCertKey}' not found so created");
                }

                // The log path and the https flag are only set up when an additional certificate
                // allows IIS_IUSRS.
                if (!iisUsersNotAllowed)
                {
                    if (baseRegistryKey.GetValue(AppConstants.LogPath) == null)
                    {
                        baseRegistryKey.SetValue(AppConstants.LogPath, AppConstants.LogPathLocation);
                        logger.LogInformation($"Registry path '{AppConstants.LogPath}' not found so created");
                    }

                    var itsecsubkey = Registry.LocalMachine.OpenSubKey(AppConstants.ITSecSubKey, true);
                    if (itsecsubkey == null)
                    {
                        itsecsubkey = Registry.LocalMachine.CreateSubKey(AppConstants.ITSecSubKey, true);
                        logger.LogInformation($"Registry path '{AppConstants.ITSecSubKey}' not found so created");
                    }

                    if (itsecsubkey.GetValue(AppConstants.HttpsEnabledKey) == null)
                    {
                        // Stored as the string "true", not a number.
                        itsecsubkey.SetValue(AppConstants.HttpsEnabledKey, "true");
                        logger.LogInformation($"Registry key '{AppConstants.HttpsEnabledKey}' not found so created");
                    }

                    itsecsubkey.Dispose();
                }

                baseRegistryKey.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }

        }
    }
}
