/*
 * Container for one legacy export: Serializer.ReadFromFiles fills ServiceName from ID.bin and each
 * list from the .bin file named after its element class.
 */
using System.Collections.Generic;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService
{
    /// <summary>
    /// Everything exported from one legacy service, table by table.
    /// </summary>
    public class LegacyServiceData
    {
        public string ServiceName { get; set; }
        public List<Zone> ZoneList { get; set; }
        public List<Employee> EmployeeList { get; set; }
        public List<Group> GroupList { get; set; }
        /// <summary>
        /// Join rows that link EmployeeList and GroupList entries by id and carry a BoxProfileList
        /// profile id for each membership.
        /// </summary>
        public List<Employee_Group> Employee_GroupList { get; set; }
        public List<BoxProfile> BoxProfileList { get; set; }
        public List<LocalFileServer> LocalFileServerList { get; set; }
        public List<ParentLocation> ParentLocationList { get; set; }
        public List<ChildLocation> ChildLocationList { get; set; }
        /// <summary>
        /// Join rows that link ParentLocationList entries to ChildLocationList entries by their
        /// ids.
        /// </summary>
        public List<ParentLocation_ChildLocation> ParentLocation_ChildLocationList { get; set; }
        public List<StatusType> StatusTypeList { get; set; }
        public List<Parameter> ParameterList { get; set; }
        public List<UserDomain> UserDomainList { get; set; }
    }
}
