using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a master tool's detection data.
    /// </summary>
    public static class MasterToolsDataLogBuilder
    {
        /// <summary>
        /// Records only that the signature constants changed, not their values.
        /// </summary>
        public static WcfEventLog SignatureConstantsChanged(DateTime? eventTime, int employeeId, int masterToolId)
            => RootLogBuilder.Create(LogActions.MasterToolSignatureConstantsChanged, eventTime, employeeId, EventLogDataTypes.MasterToolId, masterToolId);
    }
}
