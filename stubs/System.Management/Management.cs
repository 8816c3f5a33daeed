// Stand-in for WMI (System.Management) with the Reporting Services WMI provider behind it: the one
// MSReportServer_ConfigurationSetting instance keeps its InstanceName, URL reservations and SSL
// bindings in reportserver.json in the stand-in machine folder, and its methods work on them.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Default
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
    }

    public class ObjectGetOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        /// <summary>
        /// Connect does nothing and the path and options are ignored, while the real
        /// ManagementScope connects to the namespace and throws when it cannot.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ManagementClass
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
        }

        public void Get()
        {
        }

        /// <summary>
        /// Scope, path and options are ignored: the result is always the single instance read from
        /// reportserver.json, not the instances of the named class.
        /// </summary>
        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(new ManagementObject(ReportServer.Load()));
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] _objects;

        internal ManagementObjectCollection(params ManagementObject[] objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing property gives null in this stub, where System.Management throws a
        /// ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName) => _properties.GetValueOrDefault(propertyName);

        public void SetPropertyValue(string propertyName, object propertyValue) => _properties[propertyName] = propertyValue;
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly ReportServer _reportServer;

        internal ManagementObject(ReportServer reportServer)
        {
            _reportServer = reportServer;
            SetPropertyValue("InstanceName", reportServer.InstanceName);
        }

        /// <summary>
        /// The parameters object comes back empty and takes any name, while the real one holds the
        /// method's declared in-parameters and rejects other names.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        /// <summary>
        /// Runs a method of the configuration setting and writes the state back. The out
        /// parameters carry "error", empty on success.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var result = new ManagementBaseObject();
            var error = string.Empty;
            var urls = _reportServer.UrlReservations;
            var bindings = _reportServer.SslBindings;
            switch (methodName)
            {
                case "ListReservedUrls":
                    result.SetPropertyValue("Application", urls.Select(u => u.Application).ToArray());
                    result.SetPropertyValue("UrlString", urls.Select(u => u.UrlString).ToArray());
                    break;
                case "ReserveURL":
                    var url = new UrlReservation { Application = (string)inParameters.GetPropertyValue("Application"), UrlString = (string)inParameters.GetPropertyValue("UrlString") };
                    if (urls.Any(url.Matches))
                    {
                        error = "The URL " + url.UrlString + " is already reserved for " + url.Application;
                    }
                    else
                    {
                        urls.Add(url);
                    }
                    break;
                case "RemoveURL":
                    url = new UrlReservation { Application = (string)inParameters.GetPropertyValue("Application"), UrlString = (string)inParameters.GetPropertyValue("UrlString") };
                    if (urls.RemoveAll(url.Matches) == 0)
                    {
                        error = "The URL " + url.UrlString + " is not reserved for " + url.Application;
                    }
                    break;
                case "ListSSLCertificateBindings":
                    result.SetPropertyValue("Application", bindings.Select(b => b.Application).ToArray());
                    result.SetPropertyValue("CertificateHash", bindings.Select(b => b.CertificateHash).ToArray());
                    break;
                case "CreateSSLCertificateBinding":
                    bindings.Add(SslBinding.From(inParameters));
                    break;
                case "RemoveSSLCertificateBindings":
                    if (bindings.RemoveAll(SslBinding.From(inParameters).Matches) == 0)
                    {
                        error = "No such SSL certificate binding";
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown method " + methodName);
            }
            result.SetPropertyValue("error", error);
            _reportServer.Save();
            return result;
        }
    }

    internal class ReportServer
    {
        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("STUBS_MACHINE") ?? Directory.GetCurrentDirectory(), "reportserver.json");

        public string InstanceName { get; set; }

        public List<UrlReservation> UrlReservations { get; set; } = new List<UrlReservation>();

        public List<SslBinding> SslBindings { get; set; } = new List<SslBinding>();

        public static ReportServer Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<ReportServer>(File.ReadAllText(FilePath)) : new ReportServer();

        public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    internal class UrlReservation
    {
        public string Application { get; set; }

        public string UrlString { get; set; }

        public bool Matches(UrlReservation other) =>
            string.Equals(Application, other.Application, StringComparison.OrdinalIgnoreCase) && string.Equals(UrlString, other.UrlString, StringComparison.OrdinalIgnoreCase);
    }

    internal class SslBinding
    {
        public string Application { get; set; }

        public string CertificateHash { get; set; }

        public string IPAddress { get; set; }

        public int Port { get; set; }

        public static SslBinding From(ManagementBaseObject parameters) => new SslBinding
        {
            Application = (string)parameters.GetPropertyValue("Application"),
            CertificateHash = (string)parameters.GetPropertyValue("CertificateHash"),
            IPAddress = (string)parameters.GetPropertyValue("IPAddress"),
            Port = (int)parameters.GetPropertyValue("Port")
        };

        public bool Matches(SslBinding other) =>
            string.Equals(Application, other.Application, StringComparison.OrdinalIgnoreCase) && string.Equals(CertificateHash, other.CertificateHash, StringComparison.OrdinalIgnoreCase)
            && IPAddress == other.IPAddress && Port == other.Port;
    }
}
