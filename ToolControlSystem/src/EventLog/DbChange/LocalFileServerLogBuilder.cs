/*
 * Turns local file server changes into audit entries. Each method is a single call to
 * RootLogBuilder.Create with its own action, the LocalFileServers data type, the server id and one
 * text value.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for local file servers; Data holds the current path or notes.
    /// </summary>
    public static class LocalFileServerLogBuilder
    {
        /// <summary>
        /// Added and Deleted both record the server path, so a deletion entry still names the path
        /// that was removed.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int localFileServerId, string serverPath)
            => RootLogBuilder.Create(LogActions.LocalFileServerAdded, eventTime, employeeId, EventLogDataTypes.LocalFileServers, localFileServerId, serverPath);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int localFileServerId, string serverPath)
            => RootLogBuilder.Create(LogActions.LocalFileServerDeleted, eventTime, employeeId, EventLogDataTypes.LocalFileServers, localFileServerId, serverPath);

        /// <summary>
        /// Only the new path is recorded, with no was/is pair, so the old path is not part of this
        /// entry.
        /// </summary>
        public static WcfEventLog PathChanged(DateTime? eventTime, int employeeId, int localFileServerId, string serverPath)
            => RootLogBuilder.Create(LogActions.LocalFileServerPathChanged, eventTime, employeeId, EventLogDataTypes.LocalFileServers, localFileServerId, serverPath);

        /// <summary>
        /// As with the path, only the new notes are written, unlike
        /// LocationLogBuilder.NotesChanged, which records both old and new notes.
        /// </summary>
        public static WcfEventLog NotesChanged(DateTime? eventTime, int employeeId, int localFileServerId, string notes)
            => RootLogBuilder.Create(LogActions.LocalFileServerNotesChanged, eventTime, employeeId, EventLogDataTypes.LocalFileServers, localFileServerId, notes);
    }
}
