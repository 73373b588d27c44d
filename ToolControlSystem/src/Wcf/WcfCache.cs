using System.Collections.Generic;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Data contracts kept in memory once read, for lookups that need no database access.
    /// </summary>
    public static class WcfCache
    {
        public static List<WcfStatusType> WcfStatusTypes { get; set; } = new List<WcfStatusType>();
    }
}
