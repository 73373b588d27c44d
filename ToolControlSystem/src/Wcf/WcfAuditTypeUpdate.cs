/*
 * Bundles an audit type with a delete flag and three lists of integer ids for locations, status
 * types and maintenance types, to be sent as one update. LogInfo writes the audit type's own log
 * text followed by the flag and the lists, skipping any member that is null.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [System.Serializable]
    public class WcfAuditTypeUpdate
    {
        [DataMember]
        public WcfAuditType AuditType { get; set; }
        [DataMember]
        public Boolean Delete { get; set; }
        [DataMember]
        public int[] Locations { get; set; }
        [DataMember]
        public int[] StatusTypes { get; set; }
        [DataMember]
        public int[] MaintenanceTypes { get; set; }
        /// <summary>
        /// Each non-null array becomes a comma-joined list. For example, Locations {3, 5} logs as
        /// "Locations: 3,5; ". Null arrays are omitted entirely, while an empty array logs
        /// "Locations: ; ".
        /// </summary>
        public String LogInfo()
        {
            var strBuilder = new StringBuilder();
            if (this.AuditType != null)
            {
                strBuilder.Append(this.AuditType.LogInfo());
            }
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.Delete), this.Delete));
            if (this.Locations != null)
            {
                strBuilder.Append("Locations: " + String.Join(",", this.Locations) + "; ");
            }
            if (this.StatusTypes != null)
            {
                strBuilder.Append("StatusTypes: " + String.Join(",", this.StatusTypes) + "; ");
            }
            if (this.MaintenanceTypes != null)
            {
                strBuilder.Append("MaintenanceTypes: " + String.Join(",", this.MaintenanceTypes) + "; ");
            }

            return strBuilder.ToString();
        }
    }
}
