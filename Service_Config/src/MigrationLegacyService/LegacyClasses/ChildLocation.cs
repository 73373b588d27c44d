/*
 * Data row for one legacy child location, read from ChildLocation.bin.
 */
namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy child location.
    /// </summary>
    public class ChildLocation
    {
        /// <summary>
        /// Key referenced by ParentLocation_ChildLocation.ChildId.
        /// </summary>
        public int ChildId { get; set; }
        public string Location { get; set; }
        public bool WorkOrderEntryEnabled { get; set; }
        public bool Deactivated { get; set; }
    }
}
