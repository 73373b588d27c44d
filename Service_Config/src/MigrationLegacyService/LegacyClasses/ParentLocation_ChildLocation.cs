namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy join of a child location to a parent location.
    /// </summary>
    public class ParentLocation_ChildLocation
    {
        public int ParentId { get; set; }
        public int ChildId { get; set; }
    }
}
