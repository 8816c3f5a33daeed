/*
 * Wraps the report server's WMI configuration object. The constructor resolves the instance name
 * and namespace version through RsHelper, connects to the Admin namespace on this machine and
 * keeps the MSReportServer_ConfigurationSetting instance whose InstanceName matches; every other
 * method invokes a WMI method on that instance. The reserve, remove and SSL binding methods check
 * the method's error output and log any failure instead of throwing, so callers cannot tell
 * success from failure. ListSSLCertificateBindings lets exceptions reach the caller, and the two
 * list methods return null on failure.
 */
using System.Management;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.Versioning;

namespace Ixdalin.CertificateTool.BisConfigurator.ReportingService
{
    [SupportedOSPlatform("windows")]
    public class RsWmiConfig
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Set once in the constructor and never null afterwards, since construction throws when no
        /// instance matches.
        /// </summary>
        private readonly ManagementObject _rsInstance;
        public RsWmiConfig(ILogger logger)
        {
            _logger = logger;
            RsHelper rsHelper = new RsHelper();
            // RsHelper throws when it cannot find the instance name, and that exception leaves the
            // constructor.
            string instanceName = rsHelper.GetDbInstanceName();
            // For example, instance name "SSRS" and namespace version 15 on machine M give
            // \\M\root\Microsoft\SqlServer\ReportServer\RS_SSRS\v15\Admin.
            var wmiString = $@"\\{Environment.MachineName}\root\Microsoft\SqlServer\ReportServer\RS_{instanceName}\v{rsHelper.GetInstalledNamespaceVersion()}\Admin";
            var connection = new ConnectionOptions
            {
                Authentication = AuthenticationLevel.Default
            };
            var options = new ObjectGetOptions
            {
                Timeout = new TimeSpan(0, 0, 30)
            };

            var scope = new ManagementScope(wmiString, connection);
            // Connecting here makes namespace or access errors surface in the constructor.
            scope.Connect();
            var path = new ManagementPath(AppConstants.RsWmiClass);
            var rsObject = new ManagementClass(scope, path, options);
            rsObject.Get();
            using (var instances = rsObject.GetInstances())
            {
                foreach (ManagementObject mgmtObject in instances)
                {
                    // Case-insensitive comparison; Convert.ToString turns a null property into an
                    // empty string, and the first match wins.
                    if (string.Compare(Convert.ToString(mgmtObject.GetPropertyValue(AppConstants.InstanceName)), instanceName, true) == 0)
                    {
                        _rsInstance = mgmtObject;
                        break;
                    }
                }
            }
            if (_rsInstance == null)
            {
                // Without a matching instance no later call could work, so construction fails.
                throw new Exception("Reporting service wmi object not found");
            }
        }


        /// <summary>
        /// This method Reserved URLs that are used for Reporting Services.
        /// </summary>
        /// <param name="Application"></param>
        /// <param name="UrlString"></param>
        /// <param name="lcid"></param>
        /// <remarks>Use the RemoveURL method to delete the reservation.</remarks>
        public void SetReserveURL(string Application, string UrlString, int lcid)
        {
            try
            {
                // Returns the input parameter object for the named WMI method, filled in below.
                var inParameters = _rsInstance.GetMethodParameters(AppConstants.ReserveUrlMethod);
                inParameters.SetPropertyValue(AppConstants.Application, Application);
                inParameters.SetPropertyValue(AppConstants.UrlString, UrlString);
                // The URL methods take "Lcid"; the SSL binding methods use the lowercase key.
                inParameters.SetPropertyValue(AppConstants.LcidKey, lcid);

                var outParameters = _rsInstance.InvokeMethod(AppConstants.ReserveUrlMethod, inParameters, null);
                var outpropertyvalue = outParameters.GetPropertyValue(AppConstants.ErrorKey).ToString();
                // A non-empty error output means the WMI method reported a failure; it is thrown
                // only to be logged by the catch below.
                if (!string.IsNullOrEmpty(outpropertyvalue))
                {
                    throw new Exception("Error: " + outpropertyvalue);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller's sequence carries on.
                _logger.LogError("Error when SetReserveURL for Application: " + Application + " url: " + UrlString + " Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// This method Removes a reserved URL.
        /// </summary>
        /// <param name="Application"></param>
        /// <param name="UrlString"></param>
        /// <param name="lcid"></param>
        public void RemoveURL(string Application, string UrlString, int lcid)
        {
            try
            {
                var inParameters = _rsInstance.GetMethodParameters(AppConstants.RemoveUrlMethod);
                inParameters.SetPropertyValue(AppConstants.Application, Application);
                inParameters.SetPropertyValue(AppConstants.UrlString, UrlString);
                inParameters.SetPropertyValue(AppConstants.LcidKey, lcid);

                var outParameters = _rsInstance.InvokeMethod(AppConstants.RemoveUrlMethod, inParameters, null);
                // Same error check as SetReserveURL: a non-empty value is thrown and then only
                // logged.
                var outpropertyvalue = outParameters.GetPropertyValue(AppConstants.ErrorKey).ToString();
                if (!string.IsNullOrEmpty(outpropertyvalue))
                {
                    throw new Exception("Error: " + outpropertyvalue);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error when reomve url for Application: " + Application + " Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// This method Creates a SSLCertificateBinding.
        /// </summary>
        /// <param name="Application"></param>
        /// <param name="CertificateHash"></param>
        /// <param name="IPAddress"></param>
        /// <param name="Port"></param>
        /// <param name="lcid"></param>
        /// <remarks>Use the CreateSSLCertificateBinding method to assign an SSL certificate to a Reporting Services virtual application..</remarks>
        public void CreateSSLCertificateBinding(string Application, string CertificateHash, string IPAddress, int Port, int lcid)
        {
            try
            {
                var inParameters = _rsInstance.GetMethodParameters(AppConstants.CreateSslMethod);
                inParameters.SetPropertyValue(AppConstants.Application, Application);
                inParameters.SetPropertyValue(AppConstants.CertificateHash, CertificateHash);
                inParameters.SetPropertyValue(AppConstants.IPAddress, IPAddress);
                inParameters.SetPropertyValue(AppConstants.Port, Port);
                // The SSL binding methods take the lowercase "lcid" parameter name.
                inParameters.SetPropertyValue(AppConstants.SslLcidKey, lcid);

                var outParameters = _rsInstance.InvokeMethod(AppConstants.CreateSslMethod, inParameters, null);
                // A non-empty error output becomes an exception that the catch below only logs.
                var outpropertyvalue = outParameters.GetPropertyValue(AppConstants.ErrorKey).ToString();

                if (!string.IsNullOrEmpty(outpropertyvalue))
                {
                    throw new Exception("Error: " + outpropertyvalue);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error when CreateSSLCertificateBinding for Application: " + Application + " Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// This method Removes a SSLCertificateBinding.
        /// </summary>
        /// <param name="Application"></param>
        /// <param name="CertificateHash"></param>
        /// <param name="IPAddress"></param>
        /// <param name="Port"></param>
        /// <param name="lcid"></param>
        public void RemoveSSLCertificateBindings(string Application, string CertificateHash, string IPAddress, int Port, int lcid)
        {
            try
            {
                var inParameters = _rsInstance.GetMethodParameters(AppConstants.RemoveSslMethod);
                inParameters.SetPropertyValue(AppConstants.Application, Application);
                inParameters.SetPropertyValue(AppConstants.CertificateHash, CertificateHash);
                inParameters.SetPropertyValue(AppConstants.IPAddress, IPAddress);
                inParameters.SetPropertyValue(AppConstants.Port, Port);
                inParameters.SetPropertyValue(AppConstants.SslLcidKey, lcid);

                var outParameters = _rsInstance.InvokeMethod(AppConstants.RemoveSslMethod, inParameters, null);
                // Same error handling as CreateSSLCertificateBinding.
                var outpropertyvalue = outParameters.GetPropertyValue(AppConstants.ErrorKey).ToString();

                if (!string.IsNullOrEmpty(outpropertyvalue))
                {
                    throw new Exception("Error: " + outpropertyvalue);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error when reomve SSL Certificate Bindings for Application: " + Application + " Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// This method Lists the SSLCertificateBindings for each virtual application used by Reporting Services.
        /// </summary>
        /// <param name="Lcid"></param>
        /// <returns>Application</returns>
        /// <returns>CertificateHash</returns>
        public (string[] application, string[] certificateHash) ListSSLCertificateBindings(int Lcid)
        {
            // No try block here, so WMI errors reach the caller.
            var inParameters = _rsInstance.GetMethodParameters(AppConstants.ListSslMethod);
            inParameters.SetPropertyValue(AppConstants.LcidKey, Lcid);

            var outParameters = _rsInstance.InvokeMethod(AppConstants.ListSslMethod, inParameters, null);
            // The two arrays are parallel: entry i of each describes one binding.
            var applications = (string[])outParameters.GetPropertyValue(AppConstants.Application);
            var certificates = (string[])outParameters.GetPropertyValue(AppConstants.CertificateHash);
            return (applications, certificates);
        }

        /// <summary>
        /// This method Listy All applications
        /// </summary>
        /// <returns></returns>
        public string[] GetApplications()
        {
            string[] application = null;
            try
            {
                // ListReservedUrls takes no input parameters; only its Application array is
                // returned.
                var resultObject = _rsInstance.InvokeMethod(AppConstants.ListUrlMethod, null, null);
                application = (string[])resultObject.GetPropertyValue(AppConstants.Application);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
            // Null when the WMI call failed, since the exception is only logged.
            return application;
        }

        /// <summary>
        /// This method Listy All reserved URLs that are used for Reporting Services.
        /// </summary>
        /// <returns></returns>
        public string[] GetReservedUrlString()
        {
            string[] urlStr = null;
            try
            {
                // Calls the same WMI method as GetApplications but returns its UrlString array,
                // querying WMI again.
                var resultObject = _rsInstance.InvokeMethod(AppConstants.ListUrlMethod, null, null);
                urlStr = (string[])resultObject.GetPropertyValue(AppConstants.UrlString);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
            // Null when the WMI call failed.
            return urlStr;
        }

    }
}
