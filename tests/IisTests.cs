using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class IisTests
    {
        /// <summary>
        /// The registry's InstallationPath is machine.Folder plus this prefix, so files written
        /// under Install sit below the path the registry names.
        /// </summary>
        private const string Install = "install/";
        private const string BrowserConfig = Install + @"ConfigurationBrowser\IxdalinST.BIS.ConfigurationBrowser.exe.config";
        private const string WcfConfig = Install + @"Platform\BisClientProxyWcfServer\BisClientProxyWcfServer.exe.config";

        /// <summary>
        /// A machine with the certificate's thumbprint in the registry, a remote reporting server,
        /// IIS, an HTTP.sys binding and the services' settings files.
        /// </summary>
        private static Machine IisMachine()
        {
            var machine = new Machine();
            // The registry holds the thumbprint of machine.Certificate and points the reporting
            // server at a host other than this machine.
            machine.Registry = new JObject
            {
                [Machine.CertificateKey] = new JObject { ["BisCertThumbprint"] = machine.Certificate.Thumbprint },
                [Machine.PlatformKey] = new JObject { ["InstallationPath"] = machine.Folder + "/" + Install, ["ReportingServicesServerName"] = "reports.example.com" }
            };
            machine.Write("applicationHost.config", "<configuration><system.applicationHost><sites><site name=\"Default Web Site\"><bindings><binding protocol=\"http\" bindingInformation=\"*:80:\" /></bindings></site></sites></system.applicationHost></configuration>");
            // This HTTP.sys entry for port 443 must be gone after the run, as the first test
            // asserts.
            machine.Write("sslcert.json", "[{\"IpPort\": \"0.0.0.0:443\", \"Thumbprint\": \"AB\"}]");
            machine.Write(Install + @"SmartClient\BISIdService\appsettings.json", "{\"AllowedCorsOrigins\": \"https://old:1\"}");
            machine.Write(Install + @"SmartClient\BISAPIService\appsettings.json", "{\n  \"URL\": \"http://old/BisIdService\",\n  \"Port\": 1\n}");
            machine.Write(Install + @"SmartClient\BISPushNotificationService\appsettings.json", "{\n  \"URL\": \"http://old/BisIdService\"\n}");
            machine.Write(WcfConfig, "<appSettings>\n<add key=\"PushServiceURL\" value=\"http://old\" />\n<add key=\"IdServiceURL\" value=\"http://old\" />\n<add key=\"PNServiceURL\" value=\"http://old\" />\n</appSettings>");
            machine.Write(Install + @"ConfigurationBrowser\IxdalinST.BIS.ConfigurationBrowser.exe", "");
            machine.Write(BrowserConfig, "<configuration><appSettings><add key=\"BisHost\" value=\"https://{0}:8443/\" /></appSettings></configuration>");
            return machine;
        }

        /// <summary>
        /// Single throws when there is no BisHost entry or more than one, so every use also checks
        /// that no duplicate was added.
        /// </summary>
        private static string BisHost(Machine machine) =>
            XDocument.Parse(machine.Read(BrowserConfig)).Descendants("add").Single(e => (string)e.Attribute("key") == "BisHost").Attribute("value").Value;

        [Fact]
        public void BindsTheCertificateInIisAndPointsTheServicesAtItsHost()
        {
            var machine = IisMachine();

            // Running twice makes the Single calls below prove that a second run adds no second
            // https binding or location, and the CORS value shows each origin once.
            Machine.PostExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));
            Machine.PostExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));

            Assert.Empty(JArray.Parse(machine.Read("sslcert.json")));
            var iis = XDocument.Parse(machine.Read("applicationHost.config"));
            var https = iis.Descendants("binding").Where(b => (string)b.Attribute("protocol") == "https").Single();
            Assert.Equal("*:443:", (string)https.Attribute("bindingInformation"));
            // The stub stores the binding's hash as hex, so it is compared with the certificate's
            // hash in the same form.
            Assert.Equal(Convert.ToHexString(machine.Certificate.GetCertHash()), (string)https.Attribute("certificateHash"));
            foreach (var application in new[] { "BISAPIService", "BISIdService", "BISPushNotificationService", "BWC", "AuditTrailService", "BISWebService", "ClientDeploy" })
            {
                var location = iis.Root.Elements("location").Single(l => (string)l.Attribute("path") == "Default Web Site/" + application);
                Assert.Equal("Ssl", (string)location.Element("system.webServer").Element("security").Element("access").Attribute("sslFlags"));
            }
            var mimeMap = iis.Descendants("mimeMap").Single(m => (string)m.Attribute("fileExtension") == ".cer");
            Assert.Equal("application/x-x509-ca-cert", (string)mimeMap.Attribute("mimeType"));

            // The expected origins use this machine's host name, so the value depends on where the
            // test runs; the existing origin is kept first and the two new ones follow in order.
            var host = Dns.GetHostName();
            Assert.Equal($"https://old:1,https://{host}:5706,https://{host}:50002", (string)JObject.Parse(machine.Read(Install + @"SmartClient\BISIdService\appsettings.json"))["AllowedCorsOrigins"]);
            // The rewritten line starts with a tab while the next line keeps its two spaces, which
            // shows that only the URL line is replaced and Port keeps its value.
            Assert.Contains("\t\"URL\": \"https://bis.example.com/BisIdService\",\n  \"Port\": 1", machine.Read(Install + @"SmartClient\BISAPIService\appsettings.json"));
            Assert.Contains("\t\"URL\": \"https://bis.example.com/BisIdService\",", machine.Read(Install + @"SmartClient\BISPushNotificationService\appsettings.json"));
            var wcf = machine.Read(WcfConfig);
            Assert.Contains("<add key=\"PushServiceURL\" value=\"https://bis.example.com/BISAPIService/Hubs/PushClient\" />", wcf);
            Assert.Contains("<add key=\"IdServiceURL\" value=\"https://bis.example.com/BISIdService/connect/token\" />", wcf);
            Assert.Contains("<add key=\"PNServiceURL\" value=\"https://bis.example.com/BISPushNotificationService/api\" />", wcf);
            Assert.Equal("https://bis.example.com:8443/", BisHost(machine));
        }

        [Fact]
        public void SetsTheConfigurationBrowsersHostInAPlainUrlOrAddsIt()
        {
            var machine = IisMachine();

            // With no placeholder, only the host of the plain URL is replaced: scheme http, port
            // 8080 and path /bis remain.
            machine.Write(BrowserConfig, "<configuration><appSettings><add key=\"BisHost\" value=\"http://old:8080/bis\" /></appSettings></configuration>");
            Machine.PostExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));
            Assert.Equal("http://bis.example.com:8080/bis", BisHost(machine));

            // Without a BisHost entry one is added, with scheme https and no port.
            machine.Write(BrowserConfig, "<configuration><appSettings /></configuration>");
            Machine.PostExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));
            Assert.Equal("https://bis.example.com/", BisHost(machine));
        }

        [Fact]
        public void ChangesNothingWithoutAThumbprintOrItsCertificate()
        {
            var machine = IisMachine();
            // An empty thumbprint must leave the snapshot of the machine's files equal to the one
            // taken before the run.
            machine.SetRegistryValue(Machine.CertificateKey, "BisCertThumbprint", "");
            var files = machine.Files();

            Machine.PostExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));
            Assert.Equal(files, machine.Files());

            // A well-formed thumbprint that the test expects to match no certificate must likewise
            // change no file.
            machine.SetRegistryValue(Machine.CertificateKey, "BisCertThumbprint", "0123456789ABCDEF0123456789ABCDEF01234567");
            files = machine.Files();
            Machine.PostExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));
            Assert.Equal(files, machine.Files());
        }
    }
}
