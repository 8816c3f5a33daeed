/*
 * Tests the post-execution step against a machine folder that describes a local reporting server.
 * That folder holds registry values, an HTTP.sys SSL binding list in sslcert.json, and the
 * server's URL reservations and SSL bindings in reportserver.json. RsMachine builds this starting
 * state, PostExecution runs the configurator, and Urls reads back one application's reservations.
 * The tests cover swapping http reservations for https ones per DNS name, rewriting the reporting
 * URL, choosing the portal application, where the instance name comes from by version, and leaving
 * a remote server alone.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ReportingServiceTests
    {
        private const string WebService = "ReportServerWebService";

        /// <summary>
        /// A machine that is its own reporting server, with the portal's and the web service's
        /// http://+:80 reservations, an older SSL binding and an HTTP.sys binding.
        /// </summary>
        private static Machine RsMachine(string portal = "ReportServerWebApp", int version = 14, string instanceName = "SSRS")
        {
            var machine = new Machine();
            // The server name equals this machine's name, so the server counts as local; the last
            // test shows that another name leads to no change at all.
            machine.Registry = new JObject
            {
                [Machine.CertificateKey] = new JObject { ["BisCertThumbprint"] = machine.Certificate.Thumbprint },
                [Machine.PlatformKey] = new JObject { ["ReportingServicesServerName"] = Environment.MachineName, ["SSRSNameSpaceVersion"] = version, ["ReportingServicesURL"] = "http://reports.example.com:80/ReportServer" }
            };
            machine.Write("sslcert.json", "[{\"IpPort\": \"0.0.0.0:443\", \"Thumbprint\": \"AB\"}]");
            machine.Write("reportserver.json", new JObject
            {
                ["InstanceName"] = instanceName,
                ["UrlReservations"] = new JArray(new[] { WebService, portal }.Select(a => new JObject { ["Application"] = a, ["UrlString"] = "http://+:80" })),
                ["SslBindings"] = new JArray(new JObject { ["Application"] = WebService, ["CertificateHash"] = "00ff", ["IPAddress"] = "0.0.0.0", ["Port"] = 443 })
            }.ToString());
            return machine;
        }

        private static string[] Urls(Machine machine, string application) =>
            JObject.Parse(machine.Read("reportserver.json"))["UrlReservations"].Where(u => (string)u["Application"] == application).Select(u => (string)u["UrlString"]).OrderBy(u => u, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ReservesTheCertificatesUrlsAndBindsItInReportingServices()
        {
            var machine = RsMachine();

            // The certificate's own host plus two extra DNS names give three https reservations on
            // port 443 for each application.
            Machine.PostExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }, "bis-alt.example.com", "bis"));

            Assert.Empty(JArray.Parse(machine.Read("sslcert.json")));
            Assert.Equal("https://bis.example.com:443/reportserver", (string)machine.Registry[Machine.PlatformKey]["ReportingServicesURL"]);
            var server = JObject.Parse(machine.Read("reportserver.json"));
            foreach (var application in new[] { WebService, "ReportServerWebApp" })
            {
                Assert.Equal(new[] { "https://bis-alt.example.com:443", "https://bis.example.com:443", "https://bis:443" }, Urls(machine, application));
                var binding = server["SslBindings"].Single(b => (string)b["Application"] == application);
                Assert.Equal(machine.Certificate.Thumbprint.ToLower(), (string)binding["CertificateHash"]);
            }
            // Two bindings, one per application, so the old "00ff" binding was replaced rather
            // than kept beside the new one.
            Assert.Equal(2, server["SslBindings"].Count());
        }

        [Fact]
        public void SwapsOnlyTheHostAndKeepsAPortOtherThan80()
        {
            var machine = RsMachine();
            machine.SetRegistryValue(Machine.PlatformKey, "ReportingServicesURL", "http://reports:8080/Reports");

            Machine.PostExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }));

            // Port 8080 is kept while the host changes and "/Reports" is lower-cased.
            Assert.Equal("https://bis.example.com:8080/reports", (string)machine.Registry[Machine.PlatformKey]["ReportingServicesURL"]);
        }

        [Fact]
        public void FallsBackToReportManagerWhenOnlyItIsReserved()
        {
            var machine = RsMachine(portal: "ReportManager");

            Machine.PostExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }));

            // With ReportManager as the only portal reservation, the https URL goes to it and
            // nothing is reserved under ReportServerWebApp.
            Assert.Equal(new[] { "https://bis.example.com:443" }, Urls(machine, "ReportManager"));
            Assert.Empty(Urls(machine, "ReportServerWebApp"));
        }

        [Fact]
        public void TakesTheInstanceNameFromTheRegistryBelowVersion14()
        {
            // Below version 14, the instance name in reportserver.json alone is not enough. The
            // first run leaves the http reservation untouched, and only after the registry names
            // the instance does the second run replace it.
            var machine = RsMachine(version: 13, instanceName: "REPORTS");

            Machine.PostExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }));
            Assert.Equal(new[] { "http://+:80" }, Urls(machine, WebService));

            machine.SetRegistryValue(Machine.PlatformKey, "ReportingServicesInstanceName", "REPORTS");
            Machine.PostExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }));
            Assert.Equal(new[] { "https://bis.example.com:443" }, Urls(machine, WebService));
        }

        [Fact]
        public void LeavesARemoteReportingServerUntouched()
        {
            var machine = RsMachine();
            machine.SetRegistryValue(Machine.PlatformKey, "ReportingServicesServerName", "reports.example.com");
            // A snapshot of every file's path and text, so the equality check afterwards proves
            // that nothing was written.
            var files = machine.Files();

            Machine.PostExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }));

            Assert.Equal(files, machine.Files());
        }
    }
}
