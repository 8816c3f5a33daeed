using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.BisConfigurator.Common;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;
using SslCertBinding.Net;

/// <summary>
/// Ixdalin.CertificateTool.BisConfigurator.Iis namespace contains all the classes that are used to configure the IIS server.
/// </summary>
namespace Ixdalin.CertificateTool.BisConfigurator.Iis
{
    /// <summary>
    /// This class is used to configure the IIS server.
    /// </summary>
    public class IisConfiguration
    {
        /// <summary>
        /// Set once by the constructor and shared by all three methods for progress and error
        /// messages.
        /// </summary>
        private ILogger _logger = null;

        /// <summary>
        /// Constructor of IIS configuration class.
        /// </summary>
        /// <param name="logger">logger</param>
        public IisConfiguration(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// This method is used to configure the IIS server.
        /// </summary>
        /// <param name="certificate">X509Certificate2</param>
        public void Configure(X509Certificate2 certificate)
        {
            try
            {
                _logger.LogInformation($"BisConfiguration: Starting IIS configuration");

                //Bind platform certificate to the default web site
                CertificateBinding bindingManager = new CertificateBinding();
                // A false result only skips the log message; binding goes ahead whether or not an
                // older binding was found.
                if (bindingManager.RemoveBinding(Declares.IP_ADDRESS_ZERO, Declares.HTTPS_PORT))
                {
                    _logger.LogInformation($"BisConfiguration: Existing binding exist and removed");
                }

                // GetCertHash returns the certificate's SHA-1 hash bytes, and these bytes identify
                // the certificate to the binding rather than the certificate object itself.
                bindingManager.Bind("Default Web Site", certificate.GetCertHash());
                _logger.LogInformation($"BisConfiguration: certificate binded to IIS");

                //configure SSL flags
                ConfigureSSLFlags();

                //configure MIME type for IIS
                ConfigureMimeType();

                _logger.LogInformation($"BisConfiguration: Configure IIS done");

            }
            catch (Exception ex)
            {
                // Catches failures from binding only; the helpers called above catch and log their
                // own exceptions, so theirs never reach this handler.
                _logger.LogError($" Error while configuring IIS, Error: {ex.ToString()}");
            }
        }

        /// <summary>
        /// This method is used to configure the SSL flags.
        /// </summary>
        private void ConfigureSSLFlags()
        {
            try
            {
                using (ServerManager iis = new ServerManager())
                {
                    Configuration config = iis.GetApplicationHostConfiguration();

                    // Each GetSection call addresses the access section at one application path
                    // under the default web site, and sslFlags set to Ssl makes that application
                    // require HTTPS; these edits stay in memory until CommitChanges.
                    ConfigurationSection section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/BISAPIService");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;

                    section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/BISIdService");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;

                    section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/BISPushNotificationService");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;

                    section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/BWC");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;

                    section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/AuditTrailService");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;

                    section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/BISWebService");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;

                    section = config.GetSection(Declares.SSL_FLAG_SECTION, "Default Web Site/ClientDeploy");
                    section[Declares.SSL_FLAG_KEY] = Declares.SSL_FLAG_VALUE;


                    _logger.LogInformation($"BisConfiguration: SSL flag set to APIs");

                    // A single commit saves the flags for all seven applications at once; an
                    // exception before this line leaves none of them saved.
                    iis.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($" Error while configuring SSL flags, Error: {ex.ToString()}");
            }
        }

        /// <summary>
        /// This method is used to configure the MIME type.
        /// </summary>
        private void ConfigureMimeType()
        {
            try
            {
                using (ServerManager iis = new ServerManager())
                {

                    // GetWebConfiguration targets the site's own web.config level rather than
                    // applicationHost.config, so the MIME mapping applies to the default web site
                    // and its applications.
                    Configuration webConfig = iis.GetWebConfiguration("Default Web Site");
                    ConfigurationSection staticContentSection = webConfig.GetSection("system.webServer/staticContent");

                    ConfigurationElementCollection staticContentCollection = staticContentSection.GetCollection();

                    // The .cer mapping is added only when no staticContent entry already has that
                    // extension, so repeated runs never add a duplicate entry.
                    if (staticContentCollection.Where(x => (String)x.Attributes["fileExtension"].Value == ".cer")
                                    .FirstOrDefault() == null)
                    {
                        ConfigurationElement mimeTypeElement = staticContentCollection.CreateElement("mimeMap");
                        mimeTypeElement["fileExtension"] = ".cer";
                        // This MIME type lets browsers download .cer files served by the site as
                        // certificates.
                        mimeTypeElement["mimeType"] = "application/x-x509-ca-cert";
                        staticContentCollection.Add(mimeTypeElement);

                    }
                    _logger.LogInformation($"BisConfiguration: mimeType set");

                    // Runs even when the mapping already existed; in that case nothing new is
                    // written.
                    iis.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($" Error while configuring Mime Type, Error: {ex.ToString()}");
            }
        }
    }
}
