/*
 * Kinds of data an event log entry refers to, shown through LocalizedEnumConverter. Members are
 * numbered by position from zero, so Attachment and the members after Verifications take the
 * highest numbers, and inserting a member before the end would shift every later value.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum EventLogDataTypes
    {
        AuditType,
        Category,
        Certifications,
        Compartment,
        Customizations,
        Employees,
        Empty,
        Groups,
        ImageTriggerEvent,
        IssueRules,
        IssuedTools,
        LocalFileServers,
        LocationGenerics,
        LocationTemplates,
        Locations,
        MaintenanceTypes,
        MasterTools,
        MasterTools_Certifications,
        Notifications,
        PersonalTool,
        Pockets,
        Profiles,
        Reports,
        ScheduledReports,
        Shifts,
        StatusTypes,
        Tools,
        TrackingBag,
        Units,
        UserDefinedFieldTarget,
        UserScanSources,
        Verifications,
        Attachment,
        CertificationAttachment,
        String,
        ToolTray,
        Automations,

        /// <summary>
        /// Id-style aliases: each equals its plural or table member, so EmployeeId parses to
        /// Employees and ToolId to Tools.
        /// </summary>
        EmployeeId = Employees,
        GroupId = Groups,
        LocationId = Locations,
        MasterTool = MasterTools,
        MasterToolId = MasterTools,
        PersonalToolId = PersonalTool,
        ShiftID = Shifts,
        StatusType = StatusTypes,
        ToolId = Tools
    }
}
