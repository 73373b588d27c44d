/*
 * Bundles one location change request: the location, its parent, optional replacement sets of
 * configuration, audit types, employee and group profiles, favorites and quantity monitors, plus
 * two flags that shape how the change is applied. LogInfo builds a single log line that always
 * records the location, the parent and both flags. Each optional part is included only when it is
 * non-null. Id lists are written comma-separated, while profile and monitor collections are
 * reduced to counts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Adds or changes a location together with its parent, configuration, audit types, profiles,
    /// favorites and tool quantity monitors. A null list means "leave as it is".
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocationUpdate : ILoggable
    {
        [DataMember]
        public WcfLocation Location { get; set; }

        [DataMember]
        public int? ParentId { get; set; }

        [DataMember]
        public WcfConfig Configuration { get; set; }

        [DataMember]
        public List<int> AuditTypeIds { get; set; }

        [DataMember]
        public List<WcfProfileRelation> EmployeeProfiles { get; set; }

        [DataMember]
        public List<WcfProfileRelation> GroupProfiles { get; set; }

        [DataMember]
        public List<int> LocationFavoriteIds { get; set; }

        [DataMember]
        public WcfToolQuantityMonitor[] ToolQuantityMonitors { get; set; }

        /// <summary>
        /// Only the sub-locations of Location are worked on; the location itself is left as it is.
        /// </summary>
        [DataMember]
        public bool OperateOnSubLocationsOnly { get; set; }

        [DataMember]
        public bool DeactivateToolsOfDeactivatedDevice { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            // The null-conditional call lets a request without a location log "Location = ; "
            // instead of throwing.
            sb.Append("Location = " + Location?.LogInfo() + "; ");
            sb.Append($"{nameof(ParentId)} = {ParentId}; ");
            // Skipping null parts keeps "not sent" (absent from the log) apart from "sent empty",
            // e.g. an empty AuditTypeIds list logs "AuditTypeIds = ; ".
            if (Configuration != null)
            {
                sb.Append("Configuration = " + Configuration.LogInfo() + "; ");
            }
            if (AuditTypeIds != null)
            {
                sb.Append($"{nameof(AuditTypeIds)} = {string.Join(",", AuditTypeIds)}; ");
            }
            if (EmployeeProfiles != null)
            {
                // Profiles are logged by count only, e.g. three relations give "EmployeeProfiles
                // count 3; ".
                sb.Append($"{nameof(EmployeeProfiles)} count {EmployeeProfiles.Count}; ");
            }
            if (GroupProfiles != null)
            {
                sb.Append($"{nameof(GroupProfiles)} count {GroupProfiles.Count}; ");
            }
            if (LocationFavoriteIds != null)
            {
                sb.Append($"{nameof(LocationFavoriteIds)} = {string.Join(",", LocationFavoriteIds)}; ");
            }
            if (ToolQuantityMonitors != null)
            {
                // The monitors are an array rather than a list, so Length is read instead of
                // Count.
                sb.Append($"{nameof(ToolQuantityMonitors)} count {ToolQuantityMonitors.Length}; ");
            }
            sb.Append($"{nameof(OperateOnSubLocationsOnly)} = {OperateOnSubLocationsOnly}; ");
            sb.Append($"{nameof(DeactivateToolsOfDeactivatedDevice)} = {DeactivateToolsOfDeactivatedDevice}; ");
            return sb.ToString();
        }
    }
}
