/*
 * Checks what the configurator's pre-execution step writes into the registry file of a fresh
 * machine folder. When IIS_IUSRS is among the allowed users, it seeds empty thumbprint values, a
 * log path and an HTTPS flag. With other users, it keeps existing values and adds none of the
 * IIS-only ones. Each test builds its own Machine first, because the constructor points
 * STUBS_MACHINE at the new folder the configurator uses.
 */
using Xunit;

namespace Tests
{
    public class PreExecutionTests
    {
        [Fact]
        public void SeedsTheCertificateValuesLogPathAndHttpsFlag()
        {
            var machine = new Machine();

            Machine.PreExecution(Machine.Configuration(new[] { "IIS_IUSRS" }));

            var certificateKey = machine.Registry[Machine.CertificateKey];
            Assert.Equal("", (string)certificateKey["RootThumbprint"]);
            Assert.Equal("", (string)certificateKey["BisCertThumbprint"]);
            Assert.Equal("", (string)certificateKey["BisOpcUaCertThumbprint"]);
            Assert.Equal(@"C:\VELVATEC_Logging\CertificateTool\CertificateTool", (string)certificateKey["LogPath"]);
            Assert.Equal("true", (string)machine.Registry[Machine.PlatformKey + @"\ITSec"]["httpsEnabled"]);
        }

        [Fact]
        public void KeepsExistingValuesAndWritesNoLogPathWithoutIisUsers()
        {
            var machine = new Machine();
            // The key path and value name are lower case here. The assertions below then read
            // RootThumbprint from this same lower-case key, which shows the configurator matched
            // the existing key despite its casing instead of adding a second one.
            machine.SetRegistryValue(Machine.CertificateKey.ToLower(), "bisCertThumbprint", "AB");

            Machine.PreExecution(Machine.Configuration(new[] { "NETWORK SERVICE" }));

            var certificateKey = machine.Registry[Machine.CertificateKey.ToLower()];
            Assert.Equal("AB", (string)certificateKey["bisCertThumbprint"]);
            Assert.Equal("", (string)certificateKey["RootThumbprint"]);
            // Without IIS_IUSRS in the allowed users, neither LogPath nor the ITSec key is
            // written.
            Assert.Null(certificateKey["LogPath"]);
            Assert.Null(machine.Registry[Machine.PlatformKey + @"\ITSec"]);
        }
    }
}
