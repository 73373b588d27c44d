namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy group membership, with the box profile the member has in the group.
    /// </summary>
    public class Employee_Group
    {
        public int EmployeeId { get; set; }
        public int GroupId { get; set; }
        public int ProfileId { get; set; }
    }
}
