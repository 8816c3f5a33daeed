namespace Ixdalin.CertificateTool.BisConfigurator.Common
{
    /// <summary>
    /// These are shared constants: registry paths, SSRS keys, IIS settings and file paths relative
    /// to the install folder.
    /// </summary>
    public class Declares
    {
        /// <summary>
        /// Win64 Platform registry path.
        /// </summary>
        public const string PLATFORM_REG_PATH = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Security Systems\\Platform";

        /// <summary>
        /// SSRS version key.
        /// </summary>
        public const string SSRS_VERSION_REG_KEY = "SSRSNameSpaceVersion";


        /// <summary>
        /// SSRS instance base name.
        /// </summary>
        public const string SSRS_FIXED_INSTANCE_NAME = "SSRS";

        /// <summary>
        /// SSRS instance name key.
        /// </summary>
        public const string SSRS_INSTANCE_NAME_REG_KEY = "ReportingServicesInstanceName";

        /// <summary>
        /// SSRS server url.
        /// </summary>
        public const string SSRS_URL_REG_KEY = "ReportingServicesURL";

        /// <summary>
        /// Port numbner for https.
        /// </summary>
        public const int HTTPS_PORT = 443;

        /// <summary>
        /// Reporting web service app name
        /// </summary>
        public const string REPORT_WEBSERVICE_APP_NAME = "ReportServerWebService";

        /// <summary>
        /// Reporting manager app name
        /// </summary>
        public const string REPORT_MANAGER_APP_NAME = "ReportManager";

        /// <summary>
        /// Reporting server web site app
        /// </summary>
        public const string REPORT_SERVER_WEB_APP_NAME = "ReportServerWebApp";

        /// <summary>
        /// Report service key
        /// </summary>
        public const string REPORT_WEBSERVICE_URL_REG_KEY = "ReportingServicesURL";

        /// <summary>
        /// English language code id
        /// </summary>
        public const int LCID_ENG = 1033;

        /// <summary>
        /// IP addess zero value
        /// </summary>
        public const string IP_ADDRESS_ZERO = "0.0.0.0";

        /// <summary>
        /// SSL flag section
        /// </summary>
        public const string SSL_FLAG_SECTION = "system.webServer/security/access";

        /// <summary>
        /// SSL flag key
        /// </summary>
        public const string SSL_FLAG_KEY = "sslFlags";

        /// <summary>
        /// SSL flag value
        /// </summary>
        public const string SSL_FLAG_VALUE = "Ssl";

        /// <summary>
        /// SSRS server name key
        /// </summary>
        public const string SSRS_NAME_REG_KEY = "ReportingServicesServerName";

        /// <summary>
        /// HTTPS protocol string
        /// </summary>
        public const string HTTPS_PROTOCOL_STRING = "https://";

        /// <summary>
        /// /Install path reg key
        /// </summary>
        public const string INSTALLATION_PATH_REG_KEY = "InstallationPath";

        /// <summary>
        /// SmartClient\\BISIdService\\appsettings.json
        /// </summary>
        public const string IDS_APP_FILE_PATH = "SmartClient\\BISIdService\\appsettings.json";

        /// <summary>
        /// SmartClient\\BISAPIService\\appsettings.json
        /// </summary>
        public const string API_APP_FILE_PATH = "SmartClient\\BISAPIService\\appsettings.json";

        /// <summary>
        /// SmartClient\\BISPushNotificationService\\appsettings.json
        /// </summary>
        public const string PNS_APP_FILE_PATH = "SmartClient\\BISPushNotificationService\\appsettings.json";

        /// <summary>
        /// Platform\\BisClientProxyWcfServer\\BisClientProxyWcfServer.exe.config
        /// </summary>
        public const string WCF_CONFIG_FILE_PATH = "Platform\\BisClientProxyWcfServer\\BisClientProxyWcfServer.exe.config";

        /// <summary>
        /// ConfigurationBrowser\\IxdalinST.BIS.ConfigurationBrowser.exe
        /// </summary>
        public const string COBRO_CONFIG_FILE_PATH = "ConfigurationBrowser\\IxdalinST.BIS.ConfigurationBrowser.exe";

        /// <summary>
        ///Win64 Platform registry path.
        /// </summary>
        public const string CERT_REG_PATH = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Security Systems\\Platform\\Certificate";

        /// <summary>
        /// Bis cert thumbprint key
        /// </summary>
        public const string BIS_CERT_THUMBPRINT_REG_KEY = "BisCertThumbprint";
    }
}
