/*
 * Carries the outcome of device initialization and formats it as multi-line log text. It holds the
 * parameters, effective config, database connection string, program mutex, GUI and application
 * types, overrides and any initialization error.
 */
using System.Text;
using System.Data.Common;
using System.Threading;
using Database;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared
{
    public class DeviceInitializerResults
    {
        public ToolControlSystem.Wcf.WcfDeviceParameters Parameters;
        public ToolControlSystem.Wcf.WcfConfig Config;

        /// <summary>
        /// Stays false unless initialization sets it.
        /// </summary>
        public bool UserCanLogIn = false;
        
        public ToolControlException InitializationError = null;
        public DbConnectionStringBuilder DbConnectionString = null;

        public Mutex ProgramMutex;
        public GuiTypes GuiType;
        public ApplicationTypes ApplicationType;
        public DeviceConfigOverrideFileSettings ConfigOverrides = null;

        public string LogInfo()
        {
            StringBuilder bldr = new StringBuilder();

            bldr.AppendLine($"{nameof(ApplicationType)} = {ApplicationType}; ");
            bldr.AppendLine($"{nameof(UserCanLogIn)} = {UserCanLogIn}; ");
            
            // The error line appears only when an error was recorded. Null parameters, config and
            // overrides are each reported explicitly rather than skipped.
            if(InitializationError != null)
            {
                bldr.AppendLine($"{nameof(InitializationError)} = {InitializationError}; ");
            }

            if (Parameters != null)
            {
                bldr.AppendLine(Parameters.LogInfo());
            }
            else
            {
                bldr.AppendLine("Parameters was null");
            }

            if (Config != null)
            {
                bldr.AppendLine("effective config: " + Config.LogInfo());
            }
            else
            {
                bldr.AppendLine("Config was null");
            }

            bldr.AppendLine("ConfigOverrides: " + (ConfigOverrides?.LogInfo() ?? "null"));

            return bldr.ToString();
        }
    }
}
