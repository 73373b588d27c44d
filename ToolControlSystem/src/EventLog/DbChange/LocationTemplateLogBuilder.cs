/*
 * Both methods hand the template id and name to RootLogBuilder.Create, which files the entry under
 * the root location and replaces a null event time with the current UTC time.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for work location templates; the template name goes into Data.
    /// </summary>
    public static class LocationTemplateLogBuilder
    {
        /// <summary>
        /// The template id goes into DataIDIs, typed as a location template.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int templateId, string name)
            => RootLogBuilder.Create(LogActions.LocationTemplateAdded, eventTime, employeeId, EventLogDataTypes.LocationTemplates, templateId, name);

        /// <summary>
        /// Same layout as Added, so only Action tells the two entries apart.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int templateId, string name)
            => RootLogBuilder.Create(LogActions.LocationTemplateDeleted, eventTime, employeeId, EventLogDataTypes.LocationTemplates, templateId, name);
    }
}
