using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// The event log has no entries for certification changes (only for certifications given to
    /// employees and master tools), so none are made.
    /// </summary>
    public static class CertificationChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfCertification update, WcfCertification old, LogInfo info)
        {
            return new List<WcfEventLog>();
        }
    }
}
