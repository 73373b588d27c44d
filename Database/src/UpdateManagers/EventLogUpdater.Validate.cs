using System.Collections.Generic;
using Database.ChangeLogging;
using ToolControlSystem;

namespace Database.UpdateManagers
{
    public partial class EventLogUpdater
    {
        /// <summary>
        /// Event log entries are stored as they are sent (EventLogDb cuts over-long work orders),
        /// so none is rejected.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return new List<ValidationError>();
        }
    }
}
