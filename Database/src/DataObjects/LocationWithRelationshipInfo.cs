/*
 * Bundles a location with its relationship data (an optional parent id, child ids, and employee
 * and group profile relations) and renders it all as one log line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.DataObjects
{
    public class LocationWithRelationshipInfo : ILoggable
    {
        /// <summary>
        /// Stores the given references as they are, with no copying or null checks.
        /// </summary>
        public LocationWithRelationshipInfo(WcfLocation location, int? parentId, List<int> childIds, List<WcfProfileRelation> employeeProfiles, List<WcfProfileRelation> groupProfiles)
        {
            Location = location;
            ParentId = parentId;
            ChildIds = childIds;
            EmployeeProfiles = employeeProfiles;
            GroupProfiles = groupProfiles;
        }

        public WcfLocation Location { get; }
        public int? ParentId { get; set; }
        public List<int> ChildIds { get; set; }
        public List<WcfProfileRelation> EmployeeProfiles { get; set; }
        public List<WcfProfileRelation> GroupProfiles { get; set; }
        
        /// <summary>
        /// Location and all three lists must be non-null, since each is dereferenced. A null
        /// ParentId prints as empty text. Child ids and profile entries are joined with commas.
        /// </summary>
        public string LogInfo()
        {
            var log = new StringBuilder();
            log.Append($"Location = {Location.LogInfo()}; ");
            log.Append($"{nameof(ParentId)} = {ParentId}; ");
            log.Append($"{nameof(ChildIds)} = {string.Join(",", ChildIds)}; ");
            log.Append($"{nameof(EmployeeProfiles)} = {string.Join(",", EmployeeProfiles.Select(p => p.LogInfo()))} ");
            log.Append($"{nameof(GroupProfiles)} = {string.Join(",", GroupProfiles.Select(p => p.LogInfo()))} ");
            return log.ToString();
        }
    }
}
