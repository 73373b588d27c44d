using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Options stored inside a location configuration as JSON (WcfConfig.OptionsSerialized), with
    /// short property names to keep the text small.
    /// </summary>
    public class ConfigOptions
    {
        /// <summary>
        /// Scan sources whose badge scans do not log an employee in.
        /// </summary>
        [JsonProperty("EBS", NullValueHandling = NullValueHandling.Ignore)]
        public List<UserScanSources> ExcludedFromEmployeeBadgeScan { get; set; }
    }
}
