/*
 * Builds change-log entries for a notification subscription that sends tool-status events from a
 * source location to an employee or a group, by email and by text. LogChanges first looks up the
 * logging parents: the parent of the source location, and the home location of the recipient. It
 * then follows one of three paths: deletion, creation when old is null, or a comparison with the
 * previous record. Each channel is described by its AllStatuses flag, its Alerts flag or its list
 * of statuses, and ProcessStatusList appends one entry per listed status into the caller's list.
 */
using System.Collections.Generic;
using System.Linq;
using Database.Getters;
using Database.Update;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using Enums = ToolControlSystem.Enums;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace Database.ChangeLogging
{
    /// <summary>
    /// Stateless: each call builds its own getters on the connection carried in LogInfo, so calls
    /// share nothing.
    /// </summary>
    public static class NotificationChangeLogger
    {
        /// <summary>
        /// Extension on the new state of the subscription; old is the stored state before the
        /// change, or null when the subscription is being created. Delete is checked before old, so
        /// a deletion is logged from update's own flags and lists even when old is supplied.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfNotificationUpdate update, WcfNotificationUpdate old,
            LogInfo info)
        {
            var logs = new List<WcfEventLog>();

            var ltdb = new LocationTreeDb(info.DbConnection);
            // The parent location comes from the location tree for the source location and is
            // passed unchanged into every entry built below.
            var parentLocationId = ltdb.GetParentLocationLoggingForLocationId(update.SourceLocationId);

            // Exactly one of these two is set: the employee's home location when the recipient is
            // an employee, otherwise the group's home location.
            int? parentEmployeeId = null;
            int? parentGroupId = null;
            // An employee recipient takes precedence; the group branch is reached only when
            // DestEmployeeId is null.
            if (update.DestEmployeeId.HasValue)
            {
                parentEmployeeId = new WcfEmployeeGetter(info.DbConnection).GetByPrimaryKey(update.DestEmployeeId.Value)
                    .HomeLocationId;
            }
            else
            {
                // DestGroupId.Value is read without a check, so a subscription with neither an
                // employee id nor a group id throws InvalidOperationException here, before any
                // entry is built.
                parentGroupId = new WcfGroupGetter(info.DbConnection).GetByPrimaryKey(update.DestGroupId.Value)
                    .HomeLocationId;
            }

            // On deletion each channel yields either one summary entry or one entry per listed
            // status, never both, because the flags are checked in order: AllStatuses, then
            // Alerts, then the status list.
            if (update.Delete)
            {
                if (update.EmailAllStatuses)
                {
                    // The description joins the localized AllStatuses and Email labels with one
                    // space; per-status entries follow the same pattern with the status display
                    // name in front.
                    logs.Add(NotificationLogBuilder.EmailDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.Email));
                }
                else if (update.EmailAlerts)
                {
                    logs.Add(NotificationLogBuilder.EmailDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.Email));
                }
                else
                {
                    // Falls back to one EmailDeleted entry per status in EmailEvents; an empty or
                    // null list adds nothing.
                    ProcessStatusList(logs, info, NotificationLogTypes.EmailDeleted, update, update.EmailEvents,
                        parentLocationId,
                        parentEmployeeId, parentGroupId, LocalizedText.GUIStrings.Email);
                }

                // The text channel is handled apart from email, so a deletion with both channels
                // summarized gives two entries, email first and then text.
                if (update.TextAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.TextDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }
                else if (update.TextAlerts)
                {
                    logs.Add(NotificationLogBuilder.TextDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }
                else
                {
                    ProcessStatusList(logs,
                        info, NotificationLogTypes.TextDeleted, update, update.TextEvents, parentLocationId,
                        parentEmployeeId, parentGroupId, LocalizedText.GUIStrings.TextMsg);
                }
            }
            else if (old == null) //new records are added
            {
                // Creation mirrors the deletion branch with the Added builders: the summary flag
                // wins over Alerts, which wins over the status list.
                if (update.EmailAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.EmailAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.Email));
                }
                else if (update.EmailAlerts)
                {
                    logs.Add(NotificationLogBuilder.EmailAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.Email));
                }
                else
                {
                    ProcessStatusList(logs, info, NotificationLogTypes.EmailAdded, update, update.EmailEvents,
                        parentLocationId,
                        parentEmployeeId, parentGroupId, LocalizedText.GUIStrings.Email);
                }

                if (update.TextAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.TextAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }
                else if (update.TextAlerts)
                {
                    logs.Add(NotificationLogBuilder.TextAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }
                else
                {
                    ProcessStatusList(logs, info, NotificationLogTypes.TextAdded, update, update.TextEvents,
                        parentLocationId,
                        parentEmployeeId, parentGroupId, LocalizedText.GUIStrings.TextMsg);
                }
            }
            else //record has been updated
            {
                // On an update each flag is compared on its own and logged as Added when it turns
                // on and as Deleted when it turns off; unchanged flags add nothing. Unlike
                // creation, flags and status lists are not exclusive here, so turning on
                // AllStatuses while also editing the list logs both.
                if (update.EmailAllStatuses && !old.EmailAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.EmailAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.Email));
                }

                if (old.EmailAllStatuses && !update.EmailAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.EmailDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.Email));
                }

                if (update.EmailAlerts && !old.EmailAlerts)
                {
                    logs.Add(NotificationLogBuilder.EmailAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.Email));
                }

                if (old.EmailAlerts && !update.EmailAlerts)
                {
                    logs.Add(NotificationLogBuilder.EmailDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.Email));
                }

                if (update.TextAllStatuses && !old.TextAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.TextAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }

                if (old.TextAllStatuses && !update.TextAllStatuses)
                {
                    logs.Add(NotificationLogBuilder.TextDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.AllStatuses + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }

                if (update.TextAlerts && !old.TextAlerts)
                {
                    logs.Add(NotificationLogBuilder.TextAdded(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }

                if (old.TextAlerts && !update.TextAlerts)
                {
                    logs.Add(NotificationLogBuilder.TextDeleted(info.LogTime, info.EmployeeId, parentLocationId,
                        update.SourceLocationId, parentEmployeeId, update.DestEmployeeId, update.DestGroupId,
                        parentGroupId, LocalizedText.GUIStrings.Alerts + " " +
                                       LocalizedText.GUIStrings.TextMsg));
                }


                // Except is a set difference, so statuses present in both lists are skipped and
                // duplicates collapse: old [A, B] and new [B, C, C] give added [C] and deleted
                // [A]. Both lists must be non-null, because Except throws ArgumentNullException on
                // a null source.
                var addedEmailEvents =
                    update.EmailEvents.Except(old.EmailEvents).ToArray();
                // The length check only saves the call; ProcessStatusList also returns early on an
                // empty array.
                if (addedEmailEvents.Length > 0)
                {
                    ProcessStatusList(logs,
                        info,
                        NotificationLogTypes.EmailAdded, update,
                        addedEmailEvents, parentLocationId, parentEmployeeId,
                        parentGroupId, LocalizedText.GUIStrings.Email);
                }

                // Entries in the update branch come in this order: email flags, text flags, added
                // email, added text, deleted email, deleted text.
                var addedTextEvents =
                    update.TextEvents.Except(old.TextEvents).ToArray();
                if (addedTextEvents.Length > 0)
                {
                    ProcessStatusList(logs,
                        info,
                        NotificationLogTypes.TextAdded, update,
                        addedTextEvents, parentLocationId, parentEmployeeId,
                        parentGroupId, LocalizedText.GUIStrings.TextMsg);
                }

                // Deleted statuses are old minus new, and they are logged with the same location
                // and recipient ids as the additions, all taken from update.
                var deletedEmailEvents =
                    old.EmailEvents.Except(update.EmailEvents).ToArray();
                if (deletedEmailEvents.Length > 0)
                {
                    ProcessStatusList(logs,
                        info,
                        NotificationLogTypes.EmailDeleted, update,
                        deletedEmailEvents, parentLocationId, parentEmployeeId,
                        parentGroupId, LocalizedText.GUIStrings.Email);
                }

                var deletedTextEvents =
                    old.TextEvents.Except(update.TextEvents).ToArray();
                if (deletedTextEvents.Length > 0)
                {
                    ProcessStatusList(logs,
                        info,
                        NotificationLogTypes.TextDeleted, update,
                        deletedTextEvents, parentLocationId, parentEmployeeId,
                        parentGroupId, LocalizedText.GUIStrings.TextMsg);
                }
            }

            return logs;
        }

        /// <summary>
        /// Appends one entry per status in events to logs. The builder is chosen by type, and each
        /// entry is described as the status's display name, a space and the channel label in
        /// eventType.
        /// </summary>
        private static void ProcessStatusList(List<WcfEventLog> logs, LogInfo info, NotificationLogTypes type,
            WcfNotificationUpdate update, Enums.ToolStatuses[] events, int parentLocationId, int? parentEmployeeId,
            int? parentGroupId, string eventType)
        {
            // Returns before the database is touched when there is nothing to log.
            if (events == null || events.Length == 0)
            {
                return;
            }
            // All status types are loaded once per call and then searched in memory for each
            // status.
            var statusTypes = new WcfStatusTypeGetter(info.DbConnection).GetAll();
            foreach (var evt in events)
            {
                // Matches the enum's integer value against the status type Id; First throws
                // InvalidOperationException when no status type has that Id.
                var statusDisplayName = statusTypes.First(st => st.Id == (int) evt).DisplayName;
                // Only the four Email and Text, Added and Deleted types are handled; any other
                // type leaves logs unchanged.
                switch (type)
                {
                    case NotificationLogTypes.EmailAdded:
                        logs.Add(NotificationLogBuilder.EmailAdded(info.LogTime, info.EmployeeId,
                            parentLocationId, update.SourceLocationId, parentEmployeeId,
                            update.DestEmployeeId, update.DestGroupId,
                            parentGroupId,
                            statusDisplayName +
                            " " + eventType));
                        break;
                    case NotificationLogTypes.EmailDeleted:
                        logs.Add(NotificationLogBuilder.EmailDeleted(info.LogTime, info.EmployeeId,
                            parentLocationId, update.SourceLocationId, parentEmployeeId,
                            update.DestEmployeeId, update.DestGroupId,
                            parentGroupId,
                            statusDisplayName +
                            " " + eventType));
                        break;
                    case NotificationLogTypes.TextAdded:
                        logs.Add(NotificationLogBuilder.TextAdded(info.LogTime, info.EmployeeId,
                            parentLocationId, update.SourceLocationId, parentEmployeeId,
                            update.DestEmployeeId, update.DestGroupId,
                            parentGroupId,
                            statusDisplayName +
                            " " + eventType));
                        break;
                    case NotificationLogTypes.TextDeleted:
                        logs.Add(NotificationLogBuilder.TextDeleted(info.LogTime, info.EmployeeId,
                            parentLocationId, update.SourceLocationId, parentEmployeeId,
                            update.DestEmployeeId, update.DestGroupId,
                            parentGroupId,
                            statusDisplayName +
                            " " + eventType));
                        break;
                }
            }
        }
    }
}
