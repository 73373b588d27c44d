namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy box profile.
    /// </summary>
    public class BoxProfile
    {
        public int ProfileId { get; set; }
        public string Name { get; set; }
    }
}
