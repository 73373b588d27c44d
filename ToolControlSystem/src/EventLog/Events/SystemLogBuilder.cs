using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events
{
    /// <summary>
    /// Builds events raised by the service itself rather than by a user or device.
    /// </summary>
    public static class SystemLogBuilder
    {
        /// <summary>
        /// One entry per uploaded sound file: the upload's type index goes into DataIDIs and the
        /// file name into Data.
        /// </summary>
        public static WcfEventLog CustomSoundFileUploaded(DateTime? eventTime, int typeIndex, string fileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.CustomSoundFileUploaded,
                EventTime = eventTime ?? DateTime.UtcNow,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataIDIs = typeIndex,
                Data = fileName
            };
        }
    }
}
