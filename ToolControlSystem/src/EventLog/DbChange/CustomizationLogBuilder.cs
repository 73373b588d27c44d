using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for display customizations; the customization name goes into Data.
    /// </summary>
    public static class CustomizationLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int customizationId, string name)
            => RootLogBuilder.Create(LogActions.CustomizationAdded, eventTime, employeeId, EventLogDataTypes.Customizations, customizationId, name);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int customizationId, string name)
            => RootLogBuilder.Create(LogActions.CustomizationDeleted, eventTime, employeeId, EventLogDataTypes.Customizations, customizationId, name);

        /// <summary>
        /// The caller's label precedes the old and new names.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int customizationId, string label, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.CustomizationNameChanged, eventTime, employeeId, EventLogDataTypes.Customizations, customizationId, EventLog.FormatDataFieldForChangeWithLabel(label, nameWas, nameIs));

        /// <summary>
        /// Records only the name, not what changed in the customization data.
        /// </summary>
        public static WcfEventLog DataChanged(DateTime? eventTime, int employeeId, int customizationId, string name)
            => RootLogBuilder.Create(LogActions.CustomizationDataChanged, eventTime, employeeId, EventLogDataTypes.Customizations, customizationId, name);
    }
}
