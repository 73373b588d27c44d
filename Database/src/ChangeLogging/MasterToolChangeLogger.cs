/*
 * Builds the event-log entries that describe how a master tool changed between its old and updated
 * state. A null old tool is logged as added, with its issue behaviour, and then compared against a
 * new tool that carries only the Id, so every set field also logs. Flags log as deactivate or
 * reactivate. Plain values log their old and new text. Unit and verification ids are first
 * resolved to display text through getters on the log info's connection. Tag changes log as a
 * removal plus an addition. User-defined field changes are produced by
 * UserDefinedFieldChangeLogger and appended last.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.EventLog.DbChange;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;

namespace Database.ChangeLogging
{
    public static class MasterToolChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfMasterTool update, WcfMasterTool old, LogInfo info, List<WcfUserDefinedField> userDefinedFieldInfo)
        {
            List<WcfEventLog> log = new List<WcfEventLog>();
            if (old == null)
            {
                log.Add(MasterToolLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id));
                old = new WcfMasterTool() { Id = update.Id };
                // Issue behaviour is logged only when the tool is created; this method has no
                // later comparison for it.
                log.Add(MasterToolLogBuilder.IssueBehaviorSet(info.LogTime, info.EmployeeId, update.Id, update.IssueBehavior.ToString()));
            }
            // The two one-directional checks mean an unchanged Deactivated flag produces neither
            // entry.
            if (update.Deactivated && !old.Deactivated)
            {
                log.Add(MasterToolLogBuilder.Deactivated(info.LogTime, info.EmployeeId, update.Id));
            }
            if (!update.Deactivated && old.Deactivated)
            {
                log.Add(MasterToolLogBuilder.Reactivated(info.LogTime, info.EmployeeId, update.Id));
            }
            // String inequality compares by value, so a description going from null to "" still
            // counts as changed and is logged.
            if (update.Description != old.Description)
            {
                log.Add(MasterToolLogBuilder.DescriptionChanged(info.LogTime, info.EmployeeId, update.Id, old.Description, update.Description));
            }
            if (update.PartNumber != old.PartNumber)
            {
                log.Add(MasterToolLogBuilder.PartNumberChanged(info.LogTime, info.EmployeeId, update.Id, old.PartNumber, update.PartNumber));
            }
            if (update.ImageUpdated != old.ImageUpdated)
            {
                // Only the fact that the image changed is recorded, with no old or new value.
                log.Add(MasterToolLogBuilder.ImageUpdatedChanged(info.LogTime, info.EmployeeId, update.Id));
            }
            if (update.IssueUnit != old.IssueUnit)
            {
                // The getter and its lookups are created inside the branch, so the database is
                // queried only when the unit id actually differs.
                WcfUnitGetter unitGetter = new WcfUnitGetter(info.DbConnection);
                WcfUnit oldUnit = old.IssueUnit == null ? null : unitGetter.GetByPrimaryKey(old.IssueUnit.Value);
                WcfUnit newUnit = update.IssueUnit == null ? null : unitGetter.GetByPrimaryKey(update.IssueUnit.Value);
                // A null id on either side is never looked up and is shown as
                // EventLog.EMPTY_SYMBOL; otherwise the unit's CustomText is logged.
                log.Add(MasterToolLogBuilder.IssueUnitChanged(info.LogTime, info.EmployeeId, update.Id, (oldUnit == null ? EventLog.EMPTY_SYMBOL : oldUnit.CustomText.ToString()), (newUnit == null ? EventLog.EMPTY_SYMBOL : newUnit.CustomText.ToString())));
            }
            if (update.IssueVerify != old.IssueVerify)
            {
                // The verification names are resolved the same way as units, using Name instead of
                // CustomText.
                WcfVerificationGetter verfiGetter = new WcfVerificationGetter(info.DbConnection);
                WcfVerification oldVerfi = old.IssueVerify == null ? null : verfiGetter.GetByPrimaryKey(old.IssueVerify.Value);
                WcfVerification newVerfi = update.IssueVerify == null ? null : verfiGetter.GetByPrimaryKey(update.IssueVerify.Value);
                log.Add(MasterToolLogBuilder.IssueVerifyChanged(info.LogTime, info.EmployeeId, update.Id, (oldVerfi == null ? EventLog.EMPTY_SYMBOL : oldVerfi.Name), (newVerfi == null ? EventLog.EMPTY_SYMBOL : newVerfi.Name)));
            }
            if (update.ReturnVerify != old.ReturnVerify)
            {
                WcfVerificationGetter verfiGetter = new WcfVerificationGetter(info.DbConnection);
                WcfVerification oldVerfi = old.ReturnVerify == null ? null : verfiGetter.GetByPrimaryKey(old.ReturnVerify.Value);
                WcfVerification newVerfi = update.ReturnVerify == null ? null : verfiGetter.GetByPrimaryKey(update.ReturnVerify.Value);
                log.Add(MasterToolLogBuilder.ReturnVerifyChanged(info.LogTime, info.EmployeeId, update.Id, (oldVerfi == null ? EventLog.EMPTY_SYMBOL : oldVerfi.Name), (newVerfi == null ? EventLog.EMPTY_SYMBOL : newVerfi.Name)));
            }
            if (update.DefaultTolerance != old.DefaultTolerance)
            {
                // Tolerance is logged as its plain value text, with EMPTY_SYMBOL standing for
                // null.
                log.Add(MasterToolLogBuilder.DefaultToleranceChanged(info.LogTime, info.EmployeeId, update.Id, (old.DefaultTolerance == null ? EventLog.EMPTY_SYMBOL : old.DefaultTolerance.Value.ToString()), (update.DefaultTolerance == null ? EventLog.EMPTY_SYMBOL : update.DefaultTolerance.Value.ToString())));
            }
            if (update.Tag != old.Tag)
            {
                // A tag change is written as deleting the old tag and adding the new one. Empty
                // sides are skipped, so a change from "" to null passes the outer check but logs
                // nothing.
                if (!String.IsNullOrEmpty(old.Tag))
                {
                    log.Add(TagLogBuilder.MasterToolDeleted(info.LogTime, info.EmployeeId, update.Id, old.Tag));
                }
                if (!String.IsNullOrEmpty(update.Tag))
                {
                    log.Add(TagLogBuilder.MasterToolAdded(info.LogTime, info.EmployeeId, update.Id, update.Tag));
                }
            }
            if(update.RecordChildEvents != old.RecordChildEvents)
            {
                // Only the new flag value is passed to the builder.
                log.Add(MasterToolLogBuilder.RecordChildEventsChanged(info.LogTime, info.EmployeeId, update.Id, update.RecordChildEvents));
            }
            if(update.StatusOnTemplateMismatch != old.StatusOnTemplateMismatch)
            {
                // The StatusOnTemplateMismatch value is logged through the
                // StatusOnKitMismatchChanged builder.
                log.Add(MasterToolLogBuilder.StatusOnKitMismatchChanged(info.LogTime, info.EmployeeId, update.Id, update.StatusOnTemplateMismatch));
            }
            // The user-defined field entries follow all of the tool's own entries. They target the
            // master tool by its id, with ROOT_LOCATION_ID for both location arguments, and use
            // the supplied field definitions.
            log.AddRange(UserDefinedFieldChangeLogger.LogChanges((IWcfUserDefinedField[])update.UserDefinedFields, (IWcfUserDefinedField[])old?.UserDefinedFields, info, UserDefinedFieldTargets.MasterTool, update.Id, EventLog.ROOT_LOCATION_ID, EventLog.ROOT_LOCATION_ID, userDefinedFieldInfo));
            return log;
        }
    }
}
