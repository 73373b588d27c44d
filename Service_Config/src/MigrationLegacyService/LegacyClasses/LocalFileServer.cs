namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy local file server.
    /// </summary>
    public class LocalFileServer
    {
        public int Id { get; set; }
        public string ServerPath { get; set; }
        public string Notes { get; set; }
    }
}
