/*
 * Bundles a tool and the records that hang off it into one WCF request and renders the request as
 * a log line. Each part left null is left out, and so is IssuedTool unless UpdateIssuedTool is
 * set.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool with the data that hangs off it: issue, statuses, maintenances, kit links and
    /// assigned employees. Null parts are left as they are.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolUpdate : ILoggable
    {
        [DataMember]
        public int ToolID { get; set; }

        [DataMember]
        public WcfTool Tool { get; set; }

        /// <summary>
        /// True when IssuedTool is to be written; a null IssuedTool then means "returned".
        /// </summary>
        [DataMember]
        public bool UpdateIssuedTool { get; set; }

        [DataMember]
        public WcfIssuedTool IssuedTool { get; set; }

        [DataMember]
        public WcfToolStatus[] ToolStatuses { get; set; }

        [DataMember]
        public WcfToolMaintenance[] ToolMaintenances { get; set; }

        [DataMember]
        public WcfToolsParentChild[] KitTools { get; set; }

        [DataMember]
        public decimal? QuantityUpdate { get; set; }

        /// <summary>
        /// -1 takes the tool out of its pocket.
        /// </summary>
        [DataMember]
        public int? PocketIdUpdate { get; set; }

        [DataMember]
        public int[] AssignedEmployeeIds { get; set; }

        /// <summary>
        /// ToolID is always logged and each other part only when present, so the log shows which
        /// parts a request carries.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ToolID)} = {ToolID}; ");
            if (Tool != null)
            {
                sb.Append("Tool = " + Tool.LogInfo() + "; ");
            }
            if (UpdateIssuedTool)
            {
                // This is logged whenever UpdateIssuedTool is true, as "null" when IssuedTool is
                // missing, so a return still shows in the log.
                sb.Append("IssuedTool = " + (IssuedTool?.LogInfo() ?? "null") + "; ");
            }
            if (ToolStatuses != null)
            {
                foreach (var status in ToolStatuses)
                {
                    // A null element is logged as "ToolStatus = ; " rather than skipped, and the
                    // maintenance and kit loops below do the same.
                    sb.Append("ToolStatus = " + status?.LogInfo() + "; ");
                }
            }
            if (ToolMaintenances != null)
            {
                foreach (var maintenance in ToolMaintenances)
                {
                    sb.Append("ToolMaintenance = " + maintenance?.LogInfo() + "; ");
                }
            }
            if (KitTools != null)
            {
                foreach (var kitTool in KitTools)
                {
                    sb.Append("KitTool = " + kitTool?.LogInfo() + "; ");
                }
            }
            // The quantity is printed in the current culture's decimal format, so 2.5 may show as
            // 2,5.
            if (QuantityUpdate != null)
            {
                sb.Append($"{nameof(QuantityUpdate)} = {QuantityUpdate}; ");
            }
            if (PocketIdUpdate != null)
            {
                sb.Append($"{nameof(PocketIdUpdate)} = {PocketIdUpdate}; ");
            }
            if (AssignedEmployeeIds != null)
            {
                // Ids are joined by commas, e.g. {3, 7} gives "AssignedEmployeeIds = 3,7; ". An
                // empty array gives "AssignedEmployeeIds = ; ", unlike null, which adds nothing.
                sb.Append($"{nameof(AssignedEmployeeIds)} = {string.Join(",", AssignedEmployeeIds)}; ");
            }
            return sb.ToString();
        }
    }
}
