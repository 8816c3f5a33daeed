/*
 * Shared constants for the configurator: registry locations and value names, WMI class, method and
 * parameter names for the report server, ports and URL fragments, and config file paths relative
 * to the installation path. Most of these strings must match external names exactly, such as
 * registry value names, WMI parameter names or file locations, so a change here changes what the
 * other classes read or write.
 */
namespace Ixdalin.CertificateTool.BisConfigurator
{
    public class AppConstants
    {
        /// <summary>
        /// Used as the port of the report server SSL bindings and of the https URLs built for
        /// alternate DNS names.
        /// </summary>
        public const int ReportingServicesPort = 443;
        /// <summary>
        /// Passed as the IP address of the report server SSL bindings, together with
        /// ReportingServicesPort.
        /// </summary>
        public const string RsIPAddress = "0.0.0.0";
        /// <summary>
        /// IIS binding information of the form address:port:host; "*" means all addresses and the
        /// empty host part means no host header.
        /// </summary>
        public const string IisBindingString = "*:443:";
        public const int EnglishLcid = 0x0409;
        public const string InstallationPath = "InstallationPath";
        /// <summary>
        /// The http reservation removed from both report server applications once the https ones
        /// are in place.
        /// </summary>
        public const string RsUrlToRemove = "http://+:80";
        public const string SecurePortString = ":443";
        /// <summary>
        /// Used in a regex that replaces ":80" with SecurePortString only when it is the whole
        /// port, so ":8080" is left alone.
        /// </summary>
        public const string PortString = ":80";
        public const string RootRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Security Systems\Platform";
        /// <summary>
        /// Full path form for Registry.GetValue; CertificateSubKey below is the same key relative
        /// to HKEY_LOCAL_MACHINE for OpenSubKey and CreateSubKey, so the two must be changed
        /// together.
        /// </summary>
        public const string CertificateRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Security Systems\Platform\Certificate";
        public const string CertificateSubKey = @"SOFTWARE\WOW6432Node\Security Systems\Platform\Certificate";
        public const string HttpsEnabledKey = "httpsEnabled";
        public const string RSServerNameKey = "ReportingServicesServerName";
        public const string RootCertKey = "RootThumbprint";
        public const string BisCertKey = "BisCertThumbprint";
        public const string BisOpcUaCertKey = "BisOpcUaCertThumbprint";
        public const string LogPath = "LogPath";
        public const string LogPathLocation = @"C:\VELVATEC_Logging\CertificateTool\CertificateTool";
        public const string ITSecSubKey = @"SOFTWARE\WOW6432Node\Security Systems\Platform\ITSec";
        public const string CreateSslMethod = "CreateSSLCertificateBinding";
        public const string ListSslMethod = "ListSSLCertificateBindings";
        public const string RemoveSslMethod = "RemoveSSLCertificateBindings";
        public const string ListUrlMethod = "ListReservedUrls";
        public const string ReserveUrlMethod = "ReserveURL";
        public const string RemoveUrlMethod = "RemoveURL";
        public const string ErrorKey = "error";
        public const string UrlString = "UrlString";
        public const string LcidKey = "Lcid";
        /// <summary>
        /// Differs from LcidKey only in case; the SSL binding WMI methods use this one and the URL
        /// methods use LcidKey.
        /// </summary>
        public const string SslLcidKey = "lcid";
        public const string Application = "Application";
        public const string CertificateHash = "CertificateHash";
        public const string IPAddress = "IPAddress";
        public const string Port = "Port";

        public const string RsWmiClass = "MSReportServer_ConfigurationSetting";
        public const string InstanceName = "InstanceName";
        public const string SSRS = "SSRS";
        public const string HttpProtocol = "http";
        public const string HttpsProtocol = "https";
        public const string Https = "https";
        public const string RSUrlKey = "ReportingServicesURL";
        public const string RSVersionKey = "SSRSNameSpaceVersion";
        public const string RsInstanceNameKey = "ReportingServicesInstanceName";


        /// <summary>
        /// These paths are appended directly to the installation path, so that path must end with a
        /// backslash.
        /// </summary>
        public const string BISIdServiceAppSettings = @"SmartClient\BISIdService\appsettings.json";
        public const string BISAPIServiceAppSettings = @"SmartClient\BISAPIService\appsettings.json";
        public const string BISPushNotificationServiceAppSettings = @"SmartClient\BISPushNotificationService\appsettings.json";
        public const string BisClientProxyWcfServerConfig=@"Platform\BisClientProxyWcfServer\BisClientProxyWcfServer.exe.config";

        public const string IxdalinSTBisConfigurationBrowser = @"ConfigurationBrowser\IxdalinST.BIS.ConfigurationBrowser.exe";
        public const string BisHost = "BisHost";
        /// <summary>
        /// Matched against each additional certificate's AllowedUsers to decide whether the IIS and
        /// endpoint steps run.
        /// </summary>
        public const string IISIUSRS = "IIS_IUSRS";
    }
}
