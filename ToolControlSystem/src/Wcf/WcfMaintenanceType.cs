/*
 * Carries a maintenance type as an id, a custom-text name and a Delete flag. The display name and
 * the log entry are both built from the custom text, and both guard against it being null.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A kind of maintenance (a row of the MaintenanceTypes table), named by a custom text.
    /// Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMaintenanceType : ILoggable, IScreenObject, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public WcfCustomText CustomText { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// A missing custom text gives a null display name rather than an exception.
        /// </summary>
        public string DisplayName => CustomText?.ToString();

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            // Without a custom text, the log entry carries only Id and Delete.
            if (CustomText != null)
            {
                sb.Append("CustomText = " + CustomText.LogInfo() + "; ");
            }
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
