namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy employee group.
    /// </summary>
    public class Group
    {
        public int GroupId { get; set; }
        public string Name { get; set; }
        public int? ZoneId { get; set; }
        public bool Deactivated { get; set; }
    }
}
