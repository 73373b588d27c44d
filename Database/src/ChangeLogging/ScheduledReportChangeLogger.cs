/*
 * Compares an updated scheduled report with its stored version and returns event-log entries
 * describing what differs. A null stored version yields a single Added entry and a set Delete flag
 * yields a single Deleted entry; otherwise each changed property adds its own entry in a fixed
 * order. Run-time and format text for both versions come from DayTimeFormatting, and location and
 * custom-report names are read through getters built on info.DbConnection. Every entry carries
 * info.LogTime, info.EmployeeId and the caller's parentLocationid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Database.Getters;

namespace Database.ChangeLogging
{
   public static class ScheduledReportChangeLogger
   {
      /// <summary>
      /// Extension method on the incoming version; a null old means the report is being created.
      /// The list returned is empty when nothing compared differs.
      /// </summary>
      public static List<WcfEventLog> LogChanges(this WcfScheduledReport update, WcfScheduledReport old,
         int parentLocationid, LogInfo info)
      {
         var ret = new List<WcfEventLog>();

         // new scheduled report
         DayTimeFormatting.InitScheduledReportTimeDisplay(update, out var newTime, out var newFormat);
         // newTime and newFormat are computed before this branch because the Added text uses both,
         // and newTime is reused for the time comparison further down.
         if (old == null)
         {
            var msg = new StringBuilder();
            msg.Append(GUIStrings.RunTime + " = " + newTime + "\n");
            msg.Append(GUIStrings.Format + " = " + newFormat);

            // The finished text is the description line followed by the run-time and format lines,
            // each joined with a newline.
            var firstLine = new StringBuilder(255 - msg.Length);
            firstLine.Append(GUIStrings.Description + " = " + update.Description + "\n");
            firstLine.Append(msg);

            ret.Add(ScheduledReportLogBuilder.Added(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, firstLine.ToString()));
            return ret;
         }

         // deleted scheduled report
         if (update.Delete)
         {
            // Description, destinations and id for the Deleted entry are taken from old; only the
            // location id comes from update.
            string msg = GUIStrings.Description + " = " + old.Description;

            ret.Add(ScheduledReportLogBuilder.Deleted(info.LogTime, update.LocationId, parentLocationid, info.EmployeeId,
               old.DestEmployeeId, old.DestGroupId, old.Id, msg));
            return ret;
         }

         // time and format of report
         if (update.AttachmentType != old.AttachmentType)
         {
            // Attachment type and language are logged as their ToString text rather than as raw
            // values.
            ret.Add(ScheduledReportLogBuilder.AttachmentTypeChanged(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, update.Description,
               old.AttachmentType.ToString(), update.AttachmentType.ToString()));
         }

         if (update.DateTimeFormat != old.DateTimeFormat)
         {
            ret.Add(ScheduledReportLogBuilder.DateTimeFormatChanged(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, update.Description,
               old.DateTimeFormat, update.DateTimeFormat));
         }

         // Old time text is built only here, after the Added and Deleted branches have returned.
         // Formatted strings are compared, so two times that format to the same text produce no
         // entry.
         DayTimeFormatting.InitScheduledReportTimeDisplay(old, out var oldTime, out var oldFormat);
         if (!newTime.Equals(oldTime))
         {
            ret.Add(ScheduledReportLogBuilder.TimeChanged(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, update.Description, oldTime, newTime));
         }

         // Description of report
         if (update.Description != old.Description)
         {
            ret.Add(ScheduledReportLogBuilder.DescriptionChanged(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, old.Description, update.Description));
         }

         // Location ID  - most likely cannot change locations
         if (update.LocationId != old.LocationId)
         {
            // A missing old location is logged as an empty string. The new location's DisplayName
            // is read straight from the lookup result.
            var locGetter = new WcfLocationGetter(info.DbConnection, null, null);
            var oldLoc = locGetter.GetByPrimaryKey(old.LocationId);
            string oldLocDesc = oldLoc == null ? string.Empty : oldLoc.DisplayName;
            string newLocDesc = locGetter.GetByPrimaryKey(update.LocationId).DisplayName;

            ret.Add(ScheduledReportLogBuilder.LocationIdChanged(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, oldLocDesc, newLocDesc));
         }

         // Destination - Employee.  May be null, may remove and add
         if (update.DestEmployeeId != old.DestEmployeeId)
         {
            // remove destination
            if (old.DestEmployeeId.HasValue)
            {
               // When the destination changes, the removal is logged before the addition. For
               // example, employee 5 replaced by employee 7 gives DestRemoved for 5 and then
               // DestAdded for 7, while null replaced by 7 gives only DestAdded. Employee entries
               // pass null in the group slot, and group entries pass null in the employee slot.
               ret.Add(ScheduledReportLogBuilder.DestRemoved(info.LogTime, update.LocationId, parentLocationid,
                  info.EmployeeId,
                  null, old.DestEmployeeId, update.Id /* scheduled report Id, not employee id */, update.Description));
            }

            // add destination
            if (update.DestEmployeeId.HasValue)
            {
               ret.Add(ScheduledReportLogBuilder.DestAdded(info.LogTime, update.LocationId, parentLocationid, info.EmployeeId,
                  null, update.DestEmployeeId, update.Id /* scheduled report Id, not employee id */, update.Description));
            }
         }

         // destination - Group.  May be null, can remove or add
         if (update.DestGroupId != old.DestGroupId)
         {
            // remove destination
            if (old.DestGroupId.HasValue)
            {
               ret.Add(ScheduledReportLogBuilder.DestRemoved(info.LogTime, update.LocationId, parentLocationid,
                  info.EmployeeId, old.DestGroupId, null, update.Id /* scheduled report Id, not group id */, update.Description));
            }

            // add destination
            if (update.DestGroupId.HasValue)
            {
               ret.Add(ScheduledReportLogBuilder.DestAdded(info.LogTime, update.LocationId, parentLocationid, info.EmployeeId,
                  update.DestGroupId, null, update.Id /* scheduled report Id, not group id */, update.Description));
            }
         }

         // Language - the language to convert report text strings into
         if (update.Language != old.Language)
         {
            ret.Add(ScheduledReportLogBuilder.LanguageChanged(info.LogTime, update.LocationId, parentLocationid,
               info.EmployeeId, update.DestEmployeeId, update.DestGroupId, update.Id, update.Description,
               old.Language.ToString(), update.Language.ToString()));
         }

         // Report
         if (update.ReportCustomId != old.ReportCustomId || update.ReportStandardId != old.ReportStandardId)
         {
            // A custom report id takes precedence over a standard id. A custom id is shown by its
            // stored name, or EMPTY_SYMBOL if no row is found; a standard id is shown as its
            // number's text. For example, old standard 3 and new custom 12 give "3" for the old
            // report and report 12's name for the new one.
            string newReport;
            if (update.ReportCustomId.HasValue)
            {
               var reportGetter = new WcfReportGetter(info.DbConnection, null, null);
               var report = reportGetter.GetByPrimaryKey(update.ReportCustomId.Value);
               newReport = report == null ? ToolControlSystem.EventLog.EventLog.EMPTY_SYMBOL : report.Name;
            }
            else if (update.ReportStandardId.HasValue) { newReport = update.ReportStandardId.Value.ToString(); }
            else { newReport = ToolControlSystem.EventLog.EventLog.EMPTY_SYMBOL; }

            string oldReport;
            if (old.ReportCustomId.HasValue)
            {
               var reportGetter = new WcfReportGetter(info.DbConnection, null, null);
               var report = reportGetter.GetByPrimaryKey(old.ReportCustomId.Value);
               oldReport = report == null ? ToolControlSystem.EventLog.EventLog.EMPTY_SYMBOL : report.Name;
            }
            else if (old.ReportStandardId.HasValue) { oldReport = old.ReportStandardId.Value.ToString(); }
            else { oldReport = ToolControlSystem.EventLog.EventLog.EMPTY_SYMBOL; }

            // One ReportChanged entry covers a change to either id, with old and new names
            // resolved the same way.
            ret.Add(ScheduledReportLogBuilder.ReportChanged(info.LogTime, update.LocationId, parentLocationid, info.EmployeeId,
               update.DestEmployeeId, update.DestGroupId, update.Id, update.Description, oldReport, newReport));
         }

         // Entries appear in the order the checks run: attachment, date format, time, description,
         // location, destinations, language, report.
         return ret;
      }
   }
}
