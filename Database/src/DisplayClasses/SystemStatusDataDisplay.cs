/*
 * Holds the counts behind a system status summary: devices online and offline, issued and managed
 * tools, and users and devices holding issued tools.
 */
namespace Database.DisplayClasses
{
    public class SystemStatusDataDisplay
    {
        public int DevicesOnline { get; set; }
        public int DevicesOffline { get; set; }
        public int ToolsIssued { get; set; }
        public int UsersWithIssued { get; set; }
        public int DevicesWithIssued { get; set; }
        public int ToolsIssuedAlerts { get; set; }
        public int ToolsIssuedManagedOutOfBox { get; set; }
        public int ToolsManaged { get; set; }
    }
}
