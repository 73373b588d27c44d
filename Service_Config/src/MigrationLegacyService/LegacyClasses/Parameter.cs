namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy admin parameter row: a name with a text, number and flag value, each optional.
    /// </summary>
    public class Parameter
    {
        public string Name { get; set; }
        public string ValueText { get; set; }
        public int? ValueLong { get; set; }
        public bool? ValueBoolean { get; set; }
    }
}
