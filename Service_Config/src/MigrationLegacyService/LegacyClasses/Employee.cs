/*
 * Data row for one legacy employee, filled by the data contract serializer from Employee.bin in
 * the export folder.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy employee. The password is the legacy encrypted form.
    /// </summary>
    public class Employee
    {
        /// <summary>
        /// Legacy id; the keys of the mapping written to EmployeeMapping.bin after an import are
        /// these values, and its values are the new ids.
        /// </summary>
        public int EmployeeId { get; set; }
        public string EmployeeNumber { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string CellPhone { get; set; }
        public int? Carrier { get; set; }
        public string UserName { get; set; }
        public string BadgeNumber { get; set; }
        public DateTime? ImageUpdated { get; set; }
        public string Password { get; set; }
        public int? ZoneId { get; set; }
        public bool Deactivated { get; set; }
    }
}
