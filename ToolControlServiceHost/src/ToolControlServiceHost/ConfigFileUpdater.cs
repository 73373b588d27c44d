/*
 * Keeps four WCF configuration fragments (extensions, services, bindings, behaviors) in line with
 * the current service preferences. Each fragment's text is generated from the preferences,
 * compared with the file on disk, and written back when it differs. Update reports whether any
 * file was rewritten, so the caller can restart before a ServiceHost reads the changed
 * configuration. Names generated in one fragment must match those in another: endpoints refer to
 * binding names and to the ToolControlServiceBehavior behavior, and that behavior uses the
 * ServiceCredentialsFromFile extension registered in extensions.config.
 */
namespace ToolControlServiceHost
{
    using System;
    using System.IO;
    using System.Reflection;
    using ToolControlService;
    using ToolControlSystem;

    public static class ConfigFileUpdater
    {
        /// <summary>
        /// Bare file names resolve against the current directory, which Program sets to the
        /// executable's folder before calling Update.
        /// </summary>
        private const string mExtensionsConfigFileName = "extensions.config";
        private const string mServicesConfigFileName = "services.config";
        private const string mBindingsConfigFileName = "bindings.config";
        private const string mBehaviorsConfigFileName = "behaviors.config";

        /// <summary>
        /// Returns false without touching any file when IsServiceModelOverriddenByConfigFiles is
        /// set.
        /// </summary>
        public static bool Update(ServicePreferences preferences)
        {
            var needsRestart = false;

            if (preferences.IsServiceModelOverriddenByConfigFiles)
            {
                return false;
            }

            // Compound |= always evaluates its right side, so all four files are checked and
            // rewritten even after an earlier one changed. The result is true if at least one
            // write succeeded.
            needsRestart |= UpdateConfigFile(mExtensionsConfigFileName, GetExpectedExtensionsConfig());
            needsRestart |= UpdateConfigFile(mServicesConfigFileName, GetExpectedServicesConfig(preferences));
            needsRestart |= UpdateConfigFile(mBindingsConfigFileName, GetExpectedBindingsConfig(preferences));
            needsRestart |= UpdateConfigFile(mBehaviorsConfigFileName, GetExpectedBehaviorsConfig(preferences));

            return needsRestart;
        }

        /// <summary>
        /// Returns true only when the file was actually rewritten; a match or a failed write
        /// returns false.
        /// </summary>
        public static bool UpdateConfigFile(string fileName, string expected)
        {
            var actual = string.Empty;

            try
            {
                // If the read fails, actual stays empty, so any non-empty expected text counts as
                // a mismatch and a write is attempted. That write also creates a missing file.
                actual = File.ReadAllText(fileName);
            }
            catch (Exception ex)
            {
                Common.Log.Write(Common.Log.Type.WARN,
                    $"Unable to open config file. Will try to create/overwrite.: {ex}");
            }

            // Exact ordinal comparison: any difference in whitespace or line endings counts as a
            // mismatch and forces a rewrite and a restart.
            if (string.Equals(expected, actual))
            {
                Common.Log.Write($"Config file ({fileName}) contents confirmed");
            }
            else
            {
                Common.Log.Write($"Config file ({fileName}) does not match expected." +
                                 $"{Environment.NewLine}CURRENT:{actual}");
                Common.Log.Write("Writing expected config to file");

                try
                {
                    File.WriteAllText(fileName, expected);
                    Common.Log.Write("The service will need to be restarted for the changes to be implemented.");

                    return true;
                }
                catch (Exception ex)
                {
                    // A failed write leaves the old file in place and reports no change, so
                    // startup goes on with whatever configuration is on disk.
                    Common.Log.Write(Common.Log.Type.WARN,
                        $"Failed saving config file. We will proceed with the unaltered file.: {ex}");
                }
            }

            return false;
        }

        /// <summary>
        /// The type entry combines the element's full type name with the executing assembly's name.
        /// Moving or renaming the type, or building it into another assembly, changes the expected
        /// text and triggers a rewrite.
        /// </summary>
        private static string GetExpectedExtensionsConfig()
        {
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
    <extensions>
      <behaviorExtensions>
        <add name=""ServiceCredentialsFromFile"" type=""{typeof(System.ServiceModel.Configuration.ServiceCredentialsFromFileElement).FullName}, {Assembly.GetExecutingAssembly().GetName().Name}"" />
      </behaviorExtensions>
    </extensions>";
        }

        private static string GetExpectedServicesConfig(ServicePreferences preferences)
        {
            // Emits the two TCP endpoints only when the TCP service is enabled: the device service
            // on ServicePort and the file streaming service on ServiceStreamingPort.
            string GetNetTcpEndPoints()
            {
                if (!preferences.IsTcpServiceEnabled)
                {
                    return string.Empty;
                }

                return $@"    
    <endpoint address=""net.tcp://localhost:{preferences.ServicePort}"" binding=""netTcpBinding""
        bindingConfiguration=""TcpBindingConfig"" name=""tcpEndpoint"" contract=""{
            typeof(ToolControlSystem.Interfaces.IDeviceService).FullName}"" />
    <endpoint address=""net.tcp://localhost:{preferences.ServiceStreamingPort}"" binding=""netTcpBinding""
        bindingConfiguration=""TcpLargeFileBinding"" name=""tcpLargeFileEndpoint""
        contract=""{typeof(ToolControlSystem.Interfaces.IFileStreamService).FullName}"" />";
            }

            string GetHttpsEndPoints()
            {
                if (!preferences.IsHttpsServiceEnabled)
                {
                    return string.Empty;
                }

                // The two GetUri flags are paired with the binding names below: the first flag is
                // set for the large-file endpoints and the second for the NET endpoints.
                var connectionParameters = preferences.GetHttpsServiceConnectionParameters();
                var result = $@"
	<endpoint address=""{connectionParameters.GetUri(false, false)}"" binding=""netHttpBinding""
            bindingConfiguration=""HttpsBindingConfig"" name=""httpsEndpoint"" contract=""{
                typeof(ToolControlSystem.Interfaces.IDeviceService).FullName}"" />

    <endpoint address=""{connectionParameters.GetUri(true, false)}"" binding=""netHttpBinding""
        bindingConfiguration=""HttpsLargeFileBinding"" name=""httpsLargeFileEndpoint""
        contract=""{typeof(ToolControlSystem.Interfaces.IFileStreamService).FullName}"" />";

                // NET endpoints are added only inside the HTTPS block, matching
                // GetExpectedBindingsConfig, which nests the NET bindings inside its HTTPS section
                // too.
                if (preferences.HttpsNETEndpointEnabled)
                {
                    result +=
                        $@"

	<endpoint address=""{connectionParameters.GetUri(false, true)}"" binding=""netHttpBinding""
            bindingConfiguration=""HttpsNETBindingConfig"" name=""httpsNETEndpoint"" contract=""{
                typeof(ToolControlSystem.Interfaces.IDeviceService).FullName}"" />

    <endpoint address=""{connectionParameters.GetUri(true, true)}"" binding=""netHttpBinding""
            bindingConfiguration=""HttpsLargeFileNETBinding"" name=""httpsLargeFileNETEndpoint""
            contract=""{typeof(ToolControlSystem.Interfaces.IFileStreamService).FullName}"" />";
                }

                return result;
            }

            // The base address is always net.tcp on ServicePort, even when the TCP endpoints are
            // turned off.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<services>
    <service behaviorConfiguration=""ToolControlServiceBehavior"" name=""{typeof(SystemService).FullName}"">
    {GetNetTcpEndPoints()}
    {GetHttpsEndPoints()}
    
    <host>
        <baseAddresses>
        <add baseAddress=""net.tcp://localhost:{preferences.ServicePort}"" />
        </baseAddresses>
    </host>
    </service>
</services>";
        }

        /// <summary>
        /// Sizes are in bytes: 2097152 is 2 MiB for normal messages, 67108864 is 64 MiB for
        /// streamed file transfers, and 1048576 is 1 MiB for string content. The netHttpBinding
        /// section appears only when HTTPS is enabled. HttpsOverrideClientCert drops the client
        /// certificate requirement from both HTTPS bindings, and the NET bindings use transport
        /// security with no client credential type.
        /// </summary>
        private static string GetExpectedBindingsConfig(ServicePreferences preferences)
        {
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<bindings>
    <netTcpBinding>
    <binding name=""TcpBindingConfig"" maxReceivedMessageSize=""2097152"" receiveTimeout=""24.20:31:23.6470000"">
        <readerQuotas maxStringContentLength=""1048576"" />
        <security mode=""Message"">
        <message algorithmSuite=""Basic256"" clientCredentialType=""Certificate"" />
        </security>
        <!-- Note: inactivity timeout must match value used for device and admin service connections -->
        <reliableSession enabled=""true"" inactivityTimeout=""00:01:00"" />
        <!--<serviceThrottling maxConcurrentSessions=""200"" />-->
    </binding>
    <binding name=""TcpLargeFileBinding"" maxReceivedMessageSize=""67108864"" transferMode=""Streamed"" receiveTimeout=""00:05:00"" sendTimeout=""00:05:00"">
        <readerQuotas maxStringContentLength=""1048576"" />
        <security mode=""None"">
            <transport clientCredentialType=""Certificate"" />
        </security>
    </binding>
    </netTcpBinding>
{(!preferences.IsHttpsServiceEnabled ? string.Empty : $@"	<netHttpBinding>
        <!--DORTATRO INTERNAL API-Non-streaming-->
        <binding name=""HttpsBindingConfig"" maxReceivedMessageSize=""2097152"" receiveTimeout=""24.20:31:23.6470000"">
            <security mode=""Transport"" >
{(preferences.HttpsOverrideClientCert
                    ? string.Empty
                    : @"                <transport clientCredentialType=""Certificate"" />")}
            </security>
        <!-- Note: inactivity timeout must match value used for device and admin service connections -->
            <reliableSession enabled=""true"" inactivityTimeout=""00.01:00"" />
                <!--<serviceThrottling maxConcurrentSessions=""200"" />-->
        </binding>

        <!--DORTATRO INTERNAL API-Streaming-->
        <binding name=""HttpsLargeFileBinding"" maxReceivedMessageSize=""67108864"" transferMode=""Streamed"" receiveTimeout=""00:05:00"" sendTimeout=""00:05:00"" messageEncoding=""Text"" >
			<!--NOTE: Because of large parameters when reqesting report data from the service 
                        - The messageEncoding must be set to Text
                        - The readerQuota.maxStringContentLength must be defined.-->
            <readerQuotas maxStringContentLength=""1048576"" />
            <security mode=""Transport"">
{(preferences.HttpsOverrideClientCert
                    ? string.Empty
                    : @"                <transport clientCredentialType=""Certificate"" />")}
            </security>
        </binding>
{(!preferences.HttpsNETEndpointEnabled
                    ? string.Empty
                    : @"
        <!--DORTATRO INTERNAL API - DOTNET ENDPOINT-->
        <binding name=""HttpsNETBindingConfig"" maxReceivedMessageSize=""2097152"" receiveTimeout=""24.20:31:23.6470000"">
            <security mode=""Transport"" >
            </security>
        </binding>

        <!--DORTATRO INTERNAL API-Streaming - DOTNET ENDPOINT-->
        <binding name=""HttpsLargeFileNETBinding"" maxReceivedMessageSize=""67108864"" transferMode=""Streamed"" receiveTimeout=""00:05:00"" sendTimeout=""00:05:00"" messageEncoding=""Text"" >
			<!--NOTE: Because of large parameters when reqesting report data from the service 
                        - The messageEncoding must be set to Text
                        - The readerQuota.maxStringContentLength must be defined.-->
            <readerQuotas maxStringContentLength=""1048576"" />
            <security mode=""Transport"">
            </security>
        </binding>")}
    </netHttpBinding>")}
</bindings>";
        }

        /// <summary>
        /// The serviceThrottling line is emitted only when throttling is overridden, with one value
        /// for both concurrent sessions and calls. Otherwise the ternary yields null, which
        /// interpolation renders as nothing, so the closing behavior tag follows directly. The
        /// ServiceCredentialsFromFile element depends on the extension registered by
        /// GetExpectedExtensionsConfig.
        /// </summary>
        private static string GetExpectedBehaviorsConfig(ServicePreferences preferences)
        {
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<behaviors>
    <serviceBehaviors>
    <behavior name=""ToolControlServiceBehavior"">
        <serviceMetadata httpGetEnabled=""false"" />
        <serviceDebug includeExceptionDetailInFaults=""false"" />
        <ServiceCredentialsFromFile location=""AtcCert.pfx"" credential=""CERTIFICATE_CREDENTIAL_PLACEHOLDER""/>
{(!preferences.IsServiceThrottlingOverriden ? null : $@"        <serviceThrottling maxConcurrentSessions=""{preferences.ServiceThrottling}"" maxConcurrentCalls=""{preferences.ServiceThrottling}"" />{Environment.NewLine}")}    </behavior>
    <behavior name=""WebServiceBehavior"">
        <serviceMetadata httpGetEnabled=""true"" httpsGetEnabled=""false"" />
        <serviceDebug includeExceptionDetailInFaults=""false"" />
    </behavior>
    </serviceBehaviors>
    <endpointBehaviors>
    <behavior name=""webHttp"">
        <webHttp/>
    </behavior>
    </endpointBehaviors>
</behaviors>";
        }
    }
}
