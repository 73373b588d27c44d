using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the steps of the tools-in-process workflow. The step is passed as
    /// one of the actions below, so every step shares one entry layout.
    /// </summary>
    public static class ToolsInProcessLogBuilder
    {
        public const LogActions DroppedOff = LogActions.ToolInProcessDroppedOff;
        public const LogActions PickedUp = LogActions.ToolInProcessPickedUp;
        public const LogActions Delivering = LogActions.ToolInProcessDelivering;
        public const LogActions WaitingToBeReceived = LogActions.ToolInProcessWaitingToBeReceived;
        public const LogActions Received = LogActions.ToolInProcessReceived;
        public const LogActions Confirmed = LogActions.ToolInProcessConfirmed;
        public const LogActions NotConfirmed = LogActions.ToolInProcessNotConfirmed;
        public const LogActions Completed = LogActions.ToolInProcessCompleted;

        /// <summary>
        /// The originator is the affected employee and the responsible employee the acting one. The
        /// tool's home is the source and the process location the destination. A personal tool is
        /// recorded in DataIDIs so its process can be looked up; the tracking tag goes into Data.
        /// </summary>
        public static WcfEventLog LogBuilder(LogActions action, DateTime? eventTime, int originatorId, int originatorHomeLocationId, int? toolId, int? personalToolId, int? deviceLocationId, int homeLocationId, int homeLocationParentId, int? responsibleEmployeeId, int locationId, int locationParentId, string tag)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = responsibleEmployeeId,
                AffectedEmployeeId = originatorId,
                ParentAffEmpID = originatorHomeLocationId,
                ToolId = toolId,
                LocationSourceID = homeLocationId,
                ParentSourceID = homeLocationParentId,
                LocationDestID = locationId,
                ParentDestID = locationParentId,
                DeviceID = deviceLocationId,
                DataType = personalToolId.HasValue ? EventLogDataTypes.PersonalToolId : EventLogDataTypes.Empty,
                DataIDIs = personalToolId,
                Data = tag
            };
        }
    }
}
