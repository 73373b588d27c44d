namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy user domain.
    /// </summary>
    public class UserDomain
    {
        public string Domain { get; set; }
    }
}
