/*
 * Data row for one legacy parent location, read from ParentLocation.bin.
 */
namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy parent (work) location.
    /// </summary>
    public class ParentLocation
    {
        /// <summary>
        /// Key referenced by ParentLocation_ChildLocation.ParentId.
        /// </summary>
        public int ParentId { get; set; }
        public string Location { get; set; }
        public int? ZoneId { get; set; }
        public bool WorkOrderEntryEnabled { get; set; }
        public bool Deactivated { get; set; }
    }
}
