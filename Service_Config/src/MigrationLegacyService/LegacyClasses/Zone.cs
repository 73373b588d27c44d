namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy zone; zones are imported as sub-locations.
    /// </summary>
    public class Zone
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
