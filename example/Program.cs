// Does the certificate tool's part: reads a certificate configuration from the JSON file that the
// argument names and calls the plug-in before and after the rollout.
using System.IO;
using Ixdalin.CertificateTool.BisConfigurator;
using Ixdalin.CertificateTool.NuGet;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

var configuration = JsonConvert.DeserializeObject<CertificateConfiguration>(File.ReadAllText(args[0]));
using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));
var logger = loggerFactory.CreateLogger("CertificateTool");

ICertificateConfigurator configurator = new Configurator();
configurator.PreExecution(logger, configuration);
configurator.PostExecution(logger, configuration);
