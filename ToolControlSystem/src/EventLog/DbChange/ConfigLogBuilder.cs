/*
 * Builds audit event-log records (WcfEventLog) that describe changes to a location's configuration
 * settings. Each method is a standalone factory. It takes an optional event time, the acting
 * employee, the location and parent location ids, and the old and/or new setting value, then
 * returns one record or a list of records. For on/off settings, the new state is carried only by
 * which of two LogActions values is chosen. For valued settings, a was/is string goes into Data
 * through EventLog.FormatDataFieldForChange. For flag-enum settings, one record is emitted for
 * each tracked flag whose state differs. No state is shared between calls, and storing or sending
 * the records is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Stateless factory methods; every record gets EventTime from the caller or, when that is
    /// null, from DateTime.UtcNow read at the moment the record is built.
    /// </summary>
    public static class ConfigLogBuilder
    {
        /// <summary>
        /// Logs only the resulting set of excluded scan sources, not the previous one, as a
        /// comma-separated list of localized names.
        /// </summary>
        public static WcfEventLog ExcludedUserScanSourcesChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, List<UserScanSources> newScanSources)
        {
            string data;
            // A null list makes the null-conditional Count null, so the comparison is false and
            // the empty branch runs, just as for an empty list.
            if (newScanSources?.Count > 0)
            {
                // The resource key is the enum type name, an underscore and the member's ToString,
                // so a member named X looks up "UserScanSources_X" in the current UI-independent
                // CurrentCulture; a missing key yields null, which string.Join writes as an empty
                // entry.
                data = string.Join(", ", newScanSources.Select(src => EnumStrings.ResourceManager.GetString($"{nameof(UserScanSources)}_{src}", CultureInfo.CurrentCulture)));
            }
            else
            {
                // EMPTY_SYMBOL stands in for "no sources" so Data is never left null for this
                // action.
                data = EventLog.EMPTY_SYMBOL;
            }

            // When eventTime is null the timestamp is taken here, so callers logging several
            // related changes should pass one eventTime to keep them aligned.
            return new WcfEventLog
            {
                Action = LogActions.ExcludedFromEmployeeBadgeScanChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = data
            };
        }

        /// <summary>
        /// Records both the server ids (DataIDWas/DataIDIs, tagged by DataType as local file server
        /// ids) and the human-readable paths in Data; null ids and paths are passed through
        /// unchanged.
        /// </summary>
        public static WcfEventLog LocalFileServerChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int? localFileServerIdWas, int? localFileServerIdIs, string localFileServerPathWas, string localFileServerPathIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.DeviceLocalFileServerChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                DataType = EventLogDataTypes.LocalFileServers,
                DataIDWas = localFileServerIdWas,
                DataIDIs = localFileServerIdIs,
                Data = EventLog.FormatDataFieldForChange(localFileServerPathWas, localFileServerPathIs)
            };
        }

        /// <summary>
        /// On/off settings carry no Data: the new state is encoded entirely by picking the true or
        /// false action, and the old value is not needed.
        /// </summary>
        public static WcfEventLog ArchiveImageOpenSavedChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.ArchiveImageOpenSavedSetToTrue : LogActions.ArchiveImageOpenSavedSetToFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Same true/false action selection as the open-drawer image setting, for the closed-drawer
        /// image setting.
        /// </summary>
        public static WcfEventLog ArchiveImageClosedSavedChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.ArchiveImageClosedSavedSetToTrue : LogActions.ArchiveImageClosedSavedSetToFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Enabled or disabled action is chosen from newValue alone; no Data is set.
        /// </summary>
        public static WcfEventLog RequireEmployeeSignatureChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.RequireEmployeeSignatureChangedEnabled : LogActions.RequireEmployeeSignatureChangedDisabled,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Enabled or disabled action is chosen from newValue alone; no Data is set.
        /// </summary>
        public static WcfEventLog ReturnOthersToolPromptChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.ReturnOthersToolPromptEnabled : LogActions.ReturnOthersToolPromptDisabled,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Integer timeouts are turned into strings with the current culture before formatting,
        /// e.g. 30 to 60 becomes FormatDataFieldForChange("30", "60").
        /// </summary>
        public static WcfEventLog InactivityTimeoutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int timeoutWas, int timeoutIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.InactivityTimeoutChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(timeoutWas.ToString(), timeoutIs.ToString())
            };
        }

        /// <summary>
        /// Same was/is formatting as the general inactivity timeout, under the keyless-entry
        /// action.
        /// </summary>
        public static WcfEventLog KeylessEntryInactivityTimeoutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int timeoutWas, int timeoutIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.KeylessEntryInactivityTimeoutChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(timeoutWas.ToString(), timeoutIs.ToString())
            };
        }

        /// <summary>
        /// The behavior only picks which action is logged: AudioWarning gives the warning-timeout
        /// action, and every other value, including None, gives the force-close timeout action.
        /// </summary>
        public static WcfEventLog DrawerOpenTimeoutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int timeoutWas, int timeoutIs, DrawerOpenTimeoutBehavior behavior)
        {
            return new WcfEventLog
            {
                Action = (behavior == DrawerOpenTimeoutBehavior.AudioWarning) ? LogActions.NewDrawerOpenTimeoutWarningTimeoutSecondsChange : LogActions.NewDrawerOpenForceTimeoutSecondsChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(timeoutWas.ToString(), timeoutIs.ToString())
            };
        }

        /// <summary>
        /// Was/is timeout strings for the crib session, formatted like the other timeout methods.
        /// </summary>
        public static WcfEventLog CribSessionTimeoutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int timeoutWas, int timeoutIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.CribSessionTimeoutChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(timeoutWas.ToString(), timeoutIs.ToString())
            };
        }

        /// <summary>
        /// Was/is timeout strings for the admin session.
        /// </summary>
        public static WcfEventLog AdminSessionTimeoutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int timeoutWas, int timeoutIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.AdminSessionTimeoutChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(timeoutWas.ToString(), timeoutIs.ToString())
            };
        }

        /// <summary>
        /// Was/is timeout strings for the portal session.
        /// </summary>
        public static WcfEventLog PortalSessionTimeoutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int timeoutWas, int timeoutIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.PortalSessionTimeoutChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(timeoutWas.ToString(), timeoutIs.ToString())
            };
        }

        /// <summary>
        /// Returns zero, one or two records: a disable record for the old behavior, then an enable
        /// record for the new one; e.g. AudioWarning to ForceDrawerClosed with 20 gives
        /// disable-warning-audio, then enable-force-closed with Data "20", and None to None gives
        /// an empty list.
        /// </summary>
        public static List<WcfEventLog> DrawerOpenTimeoutBehaviorChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, DrawerOpenTimeoutBehavior oldValue, DrawerOpenTimeoutBehavior newValue, int newTimeoutValue)
        {
            // Old and new values are not compared, so passing the same non-None behavior twice
            // still yields a disable/enable pair.
            var logs = new List<WcfEventLog>();

            // None means the feature was off, so there is nothing to disable.
            if (oldValue != DrawerOpenTimeoutBehavior.None)
            {
                // Any non-None value other than AudioWarning is logged as the force-drawer-closed
                // variant.
                var action = (oldValue == DrawerOpenTimeoutBehavior.AudioWarning) ? LogActions.DisableNewDrawerOpenFeatureForWarningAudio : LogActions.DisableNewDrawerOpenFeatureForForceDrawerClosed;
                // With a null eventTime, each record reads UtcNow separately, so the two records
                // may carry slightly different times.
                logs.Add(new WcfEventLog
                {
                    Action = action,
                    EventTime = eventTime ?? DateTime.UtcNow,
                    EmployeeId = employeeId,
                    LocationSourceID = locationId,
                    ParentSourceID = parentLocationId
                });
            }

            // None means the feature is now off, so only the disable record, if any, is returned.
            if (newValue != DrawerOpenTimeoutBehavior.None)
            {
                // Same two-way mapping as for the old value: AudioWarning versus everything else.
                var action = (newValue == DrawerOpenTimeoutBehavior.AudioWarning) ? LogActions.EnableNewDrawerOpenFeatureForWarningAudio : LogActions.EnableNewDrawerOpenFeatureForForceDrawerClosed;
                // Data holds just the new timeout value, not a was/is pair.
                logs.Add(new WcfEventLog
                {
                    Action = action,
                    EventTime = eventTime ?? DateTime.UtcNow,
                    EmployeeId = employeeId,
                    LocationSourceID = locationId,
                    ParentSourceID = parentLocationId,
                    Data = newTimeoutValue.ToString()
                });
            }

            return logs;
        }

        /// <summary>
        /// The legacy on/off switch is logged with the same enable/disable actions as the
        /// force-drawer-closed behavior, so the two are indistinguishable in the log.
        /// </summary>
        public static WcfEventLog DrawerOpenLegacyChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = (newValue) ? LogActions.EnableNewDrawerOpenFeatureForForceDrawerClosed : LogActions.DisableNewDrawerOpenFeatureForForceDrawerClosed,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog CompleteDrawerOpenForceChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.CompleteDrawerOpenForceTrue : LogActions.CompleteDrawerOpenForceFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog WorkOrderEntryEnabledChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.WorkOrderEntryEnabledTrue : LogActions.WorkOrderEntryEnabledFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Language names are logged as given by the caller; no localization happens here.
        /// </summary>
        public static WcfEventLog LanguageChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string languageWas, string languageIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.BoxLanguageChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(languageWas, languageIs)
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog VerifyRequires2ndBadgeChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.VerifyRequires2ndBadgeScanTrue : LogActions.VerifyRequires2ndBadgeScanFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Alert level names are logged as given, in was/is form.
        /// </summary>
        public static WcfEventLog AudioAlertLevelChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string audioAlertNameWas, string audioAlertNameIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.BoxAudioAlertLevelChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(audioAlertNameWas, audioAlertNameIs)
            };
        }

        /// <summary>
        /// Image quality values are logged as given, in was/is form.
        /// </summary>
        public static WcfEventLog ArchiveImageQualityChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string archiveImageQualityWas, string archiveImageQualityIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.BoxImageQualityChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(archiveImageQualityWas, archiveImageQualityIs)
            };
        }

        /// <summary>
        /// oldValue does not affect the result: any nonzero newValue logs the enable action and
        /// zero logs disable, so 15 to 30 is logged as an enable just like 0 to 15.
        /// </summary>
        public static WcfEventLog LogOutAlertWarningChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int oldValue, int newValue)
        {
            return new WcfEventLog
            {
                Action = newValue != 0 ? LogActions.ToolCribEnableLogOutWarningChime : LogActions.ToolCribDisableLogOutWarningChime,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Lockout values arrive already as strings and go straight into the was/is Data.
        /// </summary>
        public static WcfEventLog IssuedToolLockOutChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string lockoutWas, string lockoutIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ConfigIssuedToolLockOutChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(lockoutWas, lockoutIs)
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog CompleteCribSessionOnBadgeScanChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.CompleteCribSessionOnBadgeScanTrue : LogActions.CompleteCribSessionOnBadgeScanFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog RequireKitLocationInspectionChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.RequireKitLocationInspectionTrue : LogActions.RequireKitLocationInspectionFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Prompt option values are logged as given, in was/is form.
        /// </summary>
        public static WcfEventLog WorkLocationPromptOptionChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string oldValue, string newValue)
        {
            return new WcfEventLog
            {
                Action = LogActions.WorkLocationPromptOptionChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(oldValue, newValue)
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog ToolCribNoAttendantSessionsChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.ToolCribNoAttendantSessionsTrue : LogActions.ToolCribNoAttendantSessionsFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog LockerHubAllowMultiSelectReturnChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.LockerHubAllowMultiSelectReturnTrue : LogActions.LockerHubAllowMultiSelectReturnFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Emits one record for each of the four tracked flags whose state differs, in the fixed
        /// order of the calls below; flags not listed are ignored even if they change. E.g. was
        /// ToolCrib_TransferTool|LockerHub_ReturnTool and is
        /// LockerHub_ReturnTool|LockerHub_IssueTool gives ToolCrib transfer disabled, then
        /// LockerHub issue enabled.
        /// </summary>
        public static List<WcfEventLog> ToolScanActionsChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, ToolScanActionOptions optionsWas, ToolScanActionOptions optionsIs)
        {
            var logs = new List<WcfEventLog>();

            // The local function captures logs, both option sets and the identity arguments, so
            // each call only names the flag and its two actions.
            void detectChange(ToolScanActionOptions option, LogActions enableAction, LogActions disableAction)
            {
                // Unchanged flags produce nothing; when the flag differs, its presence in
                // optionsIs decides between the enable and disable action.
                if (optionsWas.HasFlag(option) != optionsIs.HasFlag(option))
                {
                    logs.Add(new WcfEventLog
                    {
                        Action = optionsIs.HasFlag(option) ? enableAction : disableAction,
                        EventTime = eventTime ?? DateTime.UtcNow,
                        EmployeeId = employeeId,
                        LocationSourceID = locationId,
                        ParentSourceID = parentLocationId
                    });
                }
            }

            // Tool Crib
            detectChange(ToolScanActionOptions.ToolCrib_TransferTool, LogActions.ToolScanActionOptions_ToolCrib_TransferTool_Enabled, LogActions.ToolScanActionOptions_ToolCrib_TransferTool_Disabled);

            // Locker Hub tools
            detectChange(ToolScanActionOptions.LockerHub_ReturnTool, LogActions.ToolScanActionOptions_LockerHub_ReturnTool_Enabled, LogActions.ToolScanActionOptions_LockerHub_ReturnTool_Disabled);
            // Issue-tool flag for Locker Hub, checked after return so records keep this order.
            detectChange(ToolScanActionOptions.LockerHub_IssueTool, LogActions.ToolScanActionOptions_LockerHub_IssueTool_Enabled, LogActions.ToolScanActionOptions_LockerHub_IssueTool_Disabled);
            // Transfer-tool flag for Locker Hub, checked last.
            detectChange(ToolScanActionOptions.LockerHub_TransferTool, LogActions.ToolScanActionOptions_LockerHub_TransferTool_Enabled, LogActions.ToolScanActionOptions_LockerHub_TransferTool_Disabled);

            return logs;
        }

        /// <summary>
        /// Same per-flag diff as ToolScanActionsChanged, over the two Locker Hub tag-scan
        /// confirmation flags; an unchanged pair returns an empty list.
        /// </summary>
        public static List<WcfEventLog> ToolConfirmsChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, ToolConfirmOptions optionsWas, ToolConfirmOptions optionsIs)
        {
            var logs = new List<WcfEventLog>();

            void detectChange(ToolConfirmOptions option, LogActions enableAction, LogActions disableAction)
            {
                if (optionsWas.HasFlag(option) != optionsIs.HasFlag(option))
                {
                    logs.Add(new WcfEventLog
                    {
                        Action = optionsIs.HasFlag(option) ? enableAction : disableAction,
                        EventTime = eventTime ?? DateTime.UtcNow,
                        EmployeeId = employeeId,
                        LocationSourceID = locationId,
                        ParentSourceID = parentLocationId
                    });
                }
            }

            // Locker Hub tools
            detectChange(ToolConfirmOptions.LockerHub_ReturnTagScan, LogActions.ToolConfirmOptions_LockerHub_ReturnTagScan_Enabled, LogActions.ToolConfirmOptions_LockerHub_ReturnTagScan_Disabled);
            // Issue tag-scan flag, checked after the return flag, so records follow this order.
            detectChange(ToolConfirmOptions.LockerHub_IssueTagScan, LogActions.ToolConfirmOptions_LockerHub_IssueTagScan_Enabled, LogActions.ToolConfirmOptions_LockerHub_IssueTagScan_Disabled);

            return logs;
        }

        /// <summary>
        /// Converts the encoded reboot minutes on both sides into readable day-and-time text before
        /// building the was/is Data.
        /// </summary>
        public static WcfEventLog RebootDayTimeMinutesChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, int? rebootDayTimeMinutesWas, int? rebootDayTimeMinutesIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.RebootDayTimeMinutesChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(getReadableValue(rebootDayTimeMinutesWas), getReadableValue(rebootDayTimeMinutesIs))
            };

            // Returns Day (Day of Week Name) and Time (Hours and Minutes in Short format)
            string getReadableValue(int? rebootDayTimeMinutes)
            {
                // WcfConfig.RebootMinutesToDayTime splits the value into a nullable day index and
                // a time whose Hours and Minutes are used below; a null day is taken to mean no
                // reboot schedule.
                var (dow, time) = WcfConfig.RebootMinutesToDayTime(rebootDayTimeMinutes);

                if (dow.HasValue)
                {
                    // The day index selects from the culture's seven abbreviated day names, which
                    // start with Sunday, so it must lie in 0..6.
                    string dayName = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[dow.Value];
                    // A throwaway date in year 1 exists only to format hours and minutes with the
                    // culture's short time pattern; e.g. day 1 and 14:30 under en-US gives "Mon @
                    // 2:30 PM".
                    string timeOfDay = new DateTime(1, 1, 1, time.Hours, time.Minutes, 0).ToShortTimeString();
                    return dayName + " @ " + timeOfDay;
                }
                else
                {
                    // No day means no schedule, shown with the shared empty symbol.
                    return EventLog.EMPTY_SYMBOL;
                }
            }
        }

        /// <summary>
        /// Work order UI option values are logged as given, in was/is form.
        /// </summary>
        public static WcfEventLog WorkOrderUiOptionChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string oldValue, string newValue)
        {
            return new WcfEventLog
            {
                Action = LogActions.WorkOrderEntryUiOptionsChange,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = EventLog.FormatDataFieldForChange(oldValue, newValue)
            };
        }

        /// <summary>
        /// True or false action from newValue; no Data.
        /// </summary>
        public static WcfEventLog ZoomIdEnabledChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, bool newValue)
        {
            return new WcfEventLog
            {
                Action = newValue ? LogActions.ZoomIdEnabledTrue : LogActions.ZoomIdEnabledFalse,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }

        /// <summary>
        /// Same per-flag diff as the other flag methods, over the BeforeSingle and AfterSingle
        /// image modes; other modes are not logged.
        /// </summary>
        public static List<WcfEventLog> TambourImageChanged(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, TambourImageModes optionsWas, TambourImageModes optionsIs)
        {
            var logs = new List<WcfEventLog>();

            void detectChange(TambourImageModes option, LogActions enableAction, LogActions disableAction)
            {
                if (optionsWas.HasFlag(option) != optionsIs.HasFlag(option))
                {
                    logs.Add(new WcfEventLog
                    {
                        Action = optionsIs.HasFlag(option) ? enableAction : disableAction,
                        EventTime = eventTime ?? DateTime.UtcNow,
                        EmployeeId = employeeId,
                        LocationSourceID = locationId,
                        ParentSourceID = parentLocationId
                    });
                }
            }

            // BeforeSingle is checked first, so its record precedes the AfterSingle one when both
            // change.
            detectChange(TambourImageModes.BeforeSingle, LogActions.TambourImage_BeforeSingle_Enabled, LogActions.TambourImage_BeforeSingle_Disabled);
            // AfterSingle change, if any, is appended last.
            detectChange(TambourImageModes.AfterSingle, LogActions.TambourImage_AfterSingle_Enabled, LogActions.TambourImage_AfterSingle_Disabled);

            return logs;
        }

    }
}
