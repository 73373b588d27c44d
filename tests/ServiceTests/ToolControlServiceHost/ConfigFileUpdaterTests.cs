/*
 * Checks that ConfigFileUpdater.Update writes the extensions, services, bindings and behaviors
 * config files, and that the host exe config built on them exposes the configured TCP endpoints
 * and binding. It also checks that a second Update with the same preferences reports no change.
 * The test copies the host assembly's own config into a fresh temp directory and points the
 * process's current directory there for the duration.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel.Configuration;
using System.Xml.Linq;
using ToolControlServiceHost;
using ToolControlSystem;
using Xunit;

namespace ServiceTests
{
    public class ConfigFileUpdaterTests
    {
        [Fact]
        public void WritesTheFourFilesThenReportsNoChange()
        {
            // The host's exe config takes its system.serviceModel sections from the files written
            // into the current directory.
            var dir = Path.Combine(Path.GetTempPath(), "tcs-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var exeConfig = Path.Combine(dir, "ToolControlServiceHost.exe.config");
            File.Copy(typeof(ConfigFileUpdater).Assembly.Location + ".config", exeConfig);
            var preferences = new ServicePreferences { IsTcpServiceEnabled = true, ServicePort = 18731, ServiceStreamingPort = 18732 };

            var previousDirectory = Environment.CurrentDirectory;
            // Update writes relative to the current directory, so the switch must happen before
            // the first call; the finally block restores it even when an assertion fails.
            Environment.CurrentDirectory = dir;
            try
            {
                Assert.True(ConfigFileUpdater.Update(preferences));
                // Each file's root element is named after the file; for example, services.config
                // has a services root.
                Assert.All(new[] { "extensions", "services", "bindings", "behaviors" }, name => Assert.Equal(name, XDocument.Load(name + ".config").Root.Name.LocalName));

                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = exeConfig }, ConfigurationUserLevel.None);
                var serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
                var service = serviceModel.Services.Services["ToolControlService.SystemService"];
                // Both ports from the preferences become localhost net.tcp endpoints, in order:
                // 18731 from ServicePort, then 18732 from ServiceStreamingPort.
                Assert.Equal(
                    new[] { "net.tcp://localhost:18731/", "net.tcp://localhost:18732/" },
                    service.Endpoints.Cast<ServiceEndpointElement>().Select(e => e.Address.ToString()));
                Assert.NotNull(serviceModel.Bindings.NetTcpBinding.Bindings["TcpBindingConfig"]);
                // Behaviors are not read here: Mono looks up their extension (ServiceCredentialsFromFile)
                // in the running program's config only.

                Assert.False(ConfigFileUpdater.Update(preferences));
            }
            finally
            {
                Environment.CurrentDirectory = previousDirectory;
            }
        }
    }
}
