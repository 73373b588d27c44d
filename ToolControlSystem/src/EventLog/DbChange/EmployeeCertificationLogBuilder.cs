/*
 * Builds event log records for a certification being given to or taken from an employee, through
 * one private factory. The record names the acting employee, the affected employee and that
 * employee's home location. It also fixes the data type to Certifications. Added and Deleted
 * differ only in action.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for certifications given to or taken from an employee. The
    /// certification id goes into DataIDIs and its name into Data.
    /// </summary>
    public static class EmployeeCertificationLogBuilder
    {
        /// <summary>
        /// Unlike the per-language CertificationLogBuilder, this stores the name the caller passes
        /// without a language label.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int certificationId, string certificationName)
        {
            // DataIDIs holds the certification id and no DataIDWas is set, because the entry
            // records presence, not a change from one id to another.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = affectedEmployeeId,
                ParentAffEmpID = homeLocationId,
                DataType = EventLogDataTypes.Certifications,
                DataIDIs = certificationId,
                Data = certificationName
            };
        }

        /// <summary>
        /// Arguments pass straight through to the factory.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int certificationId, string certificationName)
            => Create(LogActions.EmployeeCertificationAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId, certificationId, certificationName);

        /// <summary>
        /// Same record as Added with only the action changed, so the two can be paired by affected
        /// employee and certification id.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int certificationId, string certificationName)
            => Create(LogActions.EmployeeCertificationDeleted, eventTime, employeeId, affectedEmployeeId, homeLocationId, certificationId, certificationName);
    }
}
