/*
 * Bundles every kind of change to one tool into one data contract, and writes a log line listing
 * only the parts that are present. The constructor fills the usual parts through optional
 * arguments. QuantityChange, PocketIdUpdate, the assigned-employee lists and
 * ForceMaintenanceUpdateEvent have no parameter there and are set as properties afterwards.
 * ToolMaintenanceChanges is the one part the public constructor never leaves null.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A set of changes to one tool: the tool itself, its issue, statuses, maintenances, kit
    /// links, pocket, quantity, compartment and assigned employees, plus event logs to write with
    /// it. Null parts are left as they are; no maintenances is an empty list, which the updater reads.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolChangeUpdate : ILoggable
    {
        /// <summary>
        /// Several parameter names differ from the properties they fill (tool to ToolChange, issue
        /// to IssuedToolChange, newStatus to ToolStatusChanges, eventLog to IncludedEventLogs,
        /// toolsParentChild to KitTools), so read the assignments below before adding a parameter.
        /// </summary>
        public WcfToolChangeUpdate(int toolId,
            WcfTool tool = null,
            WcfIssuedToolUpdate issue = null,
            WcfToolStatusUpdate[] newStatus = null,
            WcfToolMaintenance[] maintenance = null,
            WcfNewToolMasterInfo newToolMasterInfo = null,
            WcfEventLog[] eventLog = null,
            WcfToolsParentChild[] toolsParentChild = null,
            int? toolsParentChildReferenceId = null,
            int[] externalMasterIds = null,
            int[] newCertificationIds = null,
            int? compartmentNumberUpdate = null)
        {
            Id = toolId;
            ToolChange = tool;
            IssuedToolChange = issue;
            ToolStatusChanges = newStatus;
            // A missing maintenance list becomes an empty array, e.g. new WcfToolChangeUpdate(5)
            // has ToolMaintenanceChanges with Length 0 rather than null.
            ToolMaintenanceChanges = maintenance ?? new WcfToolMaintenance[0];
            NewToolMasterInfo = newToolMasterInfo;
            IncludedEventLogs = eventLog;
            KitTools = toolsParentChild;
            ToolsParentChildReferenceId = toolsParentChildReferenceId;
            ExternalMasterIds = externalMasterIds;
            NewCertificationIds = newCertificationIds;
            CompartmentNumberUpdate = compartmentNumberUpdate;
        }

        /// <summary>
        /// Skips the empty-array default, so an object built here has Id 0 and
        /// ToolMaintenanceChanges null until set.
        /// </summary>
        protected WcfToolChangeUpdate()
        {
        }

        /// <summary>
        /// The tool id; -1 for a tool still to be added.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public WcfTool ToolChange { get; set; }

        [DataMember]
        public WcfIssuedToolUpdate IssuedToolChange { get; set; }

        [DataMember]
        public WcfToolStatusUpdate[] ToolStatusChanges { get; set; }

        [DataMember]
        public WcfToolMaintenance[] ToolMaintenanceChanges { get; set; }

        /// <summary>
        /// The master to create for a tool whose master does not exist yet.
        /// </summary>
        [DataMember]
        public WcfNewToolMasterInfo NewToolMasterInfo { get; set; }

        [DataMember]
        public WcfEventLog[] IncludedEventLogs { get; set; }

        [DataMember]
        public WcfToolsParentChild[] KitTools { get; set; }

        [DataMember]
        public int? ToolsParentChildReferenceId { get; set; }

        [DataMember]
        public int[] ExternalMasterIds { get; set; }

        [DataMember]
        public int[] NewCertificationIds { get; set; }

        [DataMember]
        public int? CompartmentNumberUpdate { get; set; }

        /// <summary>
        /// Amount added to the tool's quantity (negative to take away).
        /// </summary>
        [DataMember]
        public decimal? QuantityChange { get; set; }

        [DataMember]
        public int? PocketIdUpdate { get; set; }

        [DataMember]
        public int[] AssignedEmployeeAdds { get; set; }

        [DataMember]
        public int[] AssignedEmployeeRemoves { get; set; }

        /// <summary>
        /// Raises the maintenance update event even when no maintenance changed.
        /// </summary>
        [DataMember]
        public bool ForceMaintenanceUpdateEvent { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            // Each part is written only when it is not null, so a change that touches just the
            // quantity logs only Id and QuantityChange.
            if (ToolChange != null)
            {
                sb.Append("ToolChange = " + ToolChange.LogInfo() + "; ");
            }
            if (IssuedToolChange != null)
            {
                sb.Append("IssuedToolChange = " + IssuedToolChange.LogInfo() + "; ");
            }
            if (ToolStatusChanges != null)
            {
                // Each entry gets its own "ToolStatusChange = " label; a null entry logs the label
                // with an empty value, since the null-conditional call gives null and
                // concatenation treats it as empty.
                foreach (var status in ToolStatusChanges)
                {
                    sb.Append("ToolStatusChange = " + status?.LogInfo() + "; ");
                }
            }
            // Still null-checked, because the protected constructor and a property set can leave
            // it null.
            if (ToolMaintenanceChanges != null)
            {
                foreach (var maintenance in ToolMaintenanceChanges)
                {
                    sb.Append("ToolMaintenanceChange = " + maintenance?.LogInfo() + "; ");
                }
            }
            if (NewToolMasterInfo != null)
            {
                sb.Append("NewToolMasterInfo = " + NewToolMasterInfo.LogInfo() + "; ");
            }
            if (IncludedEventLogs != null)
            {
                // Event logs are counted rather than logged one by one, e.g. three logs give
                // "IncludedEventLogs count 3; ".
                sb.Append($"{nameof(IncludedEventLogs)} count {IncludedEventLogs.Length}; ");
            }
            if (KitTools != null)
            {
                foreach (var kitTool in KitTools)
                {
                    sb.Append("KitTool = " + kitTool?.LogInfo() + "; ");
                }
            }
            if (ToolsParentChildReferenceId != null)
            {
                sb.Append($"{nameof(ToolsParentChildReferenceId)} = {ToolsParentChildReferenceId}; ");
            }
            if (ExternalMasterIds != null)
            {
                // Ids are joined with commas, e.g. {4, 7} logs "ExternalMasterIds = 4,7; "; an
                // empty array logs "ExternalMasterIds = ; ", unlike null, which logs nothing.
                sb.Append($"{nameof(ExternalMasterIds)} = {string.Join(",", ExternalMasterIds)}; ");
            }
            if (NewCertificationIds != null)
            {
                sb.Append($"{nameof(NewCertificationIds)} = {string.Join(",", NewCertificationIds)}; ");
            }
            if (CompartmentNumberUpdate != null)
            {
                sb.Append($"{nameof(CompartmentNumberUpdate)} = {CompartmentNumberUpdate}; ");
            }
            // Any set value is logged, including zero, e.g. "QuantityChange = 0; ", because only
            // null is skipped.
            if (QuantityChange != null)
            {
                sb.Append($"{nameof(QuantityChange)} = {QuantityChange}; ");
            }
            if (PocketIdUpdate != null)
            {
                sb.Append($"{nameof(PocketIdUpdate)} = {PocketIdUpdate}; ");
            }
            if (AssignedEmployeeAdds != null)
            {
                sb.Append($"{nameof(AssignedEmployeeAdds)} = {string.Join(",", AssignedEmployeeAdds)}; ");
            }
            if (AssignedEmployeeRemoves != null)
            {
                sb.Append($"{nameof(AssignedEmployeeRemoves)} = {string.Join(",", AssignedEmployeeRemoves)}; ");
            }
            // Written only when true, so a false flag leaves no trace in the log.
            if (ForceMaintenanceUpdateEvent)
            {
                sb.Append($"{nameof(ForceMaintenanceUpdateEvent)} = {ForceMaintenanceUpdateEvent}; ");
            }
            return sb.ToString();
        }
    }
}
