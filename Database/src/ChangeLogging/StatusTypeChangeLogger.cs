/*
 * Compares an edited status type against its previous version and turns each differing setting
 * into an event-log entry built by StatusTypeLogBuilder. Every entry is stamped with the LogInfo
 * time and employee and the update's Id. The single extension method checks the settings in a
 * fixed sequence, so the returned list follows that sequence, not the order in which the edits
 * were made. Flag-enum settings are compared bit by bit with XOR, so each toggled flag gets its
 * own entry. Localized name and abbreviation texts are handed to CustomTextChangeLogger, which
 * reports changes per language.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class StatusTypeChangeLogger
    {
        /// <summary>
        /// Called on the new version with the previous one as old. update is read without a null
        /// check once old is non-null, and info is only read when an entry is added, so a null info
        /// fails only if something actually changed.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfStatusType update, WcfStatusType old, LogInfo info)
        {
            var result = new List<WcfEventLog>();

            // With no previous version there is nothing to compare, so the caller gets an empty
            // list rather than null and no entries are written for it.
            if (old == null)
            {
                return result;
            }

            // For a boolean, a difference means the old value was the opposite, so the new value
            // alone picks the enabled or disabled entry.
            if (update.BlockSetPresent != old.BlockSetPresent)
            {
                result.Add(update.BlockSetPresent
                    ? StatusTypeLogBuilder.BlockSetWhenPresentEnabled(info.LogTime, info.EmployeeId, update.Id)
                    : StatusTypeLogBuilder.BlockSetWhenPresentDisabled(info.LogTime, info.EmployeeId, update.Id));
            }

            if (update.Background != old.Background)
            {
                // The colour entry carries both the old and the new value, so the log records what
                // the background was changed from and to.
                result.Add(StatusTypeLogBuilder.BackgroundColorChanged(info.LogTime, info.EmployeeId, update.Id, old.Background, update.Background));
            }

            if (update.Behavior != old.Behavior)
            {
                // The enum values are passed as their ToString text, so the entry stores member
                // names, or the number for a value that is not a defined member.
                result.Add(StatusTypeLogBuilder.BehaviorChanged(info.LogTime, info.EmployeeId, update.Id, old.Behavior.ToString(), update.Behavior.ToString()));
            }

            if (update.ReturnClearPrompt != old.ReturnClearPrompt)
            {
                result.Add(update.ReturnClearPrompt
                    ? StatusTypeLogBuilder.ReturnClearPromptEnabled(info.LogTime, info.EmployeeId, update.Id)
                    : StatusTypeLogBuilder.ReturnClearPromptDisabled(info.LogTime, info.EmployeeId, update.Id));
            }

            // One change can give zero, one or two entries: the old custom mode is reported as
            // disabled and the new one as enabled. Example: Blinking to Solid adds
            // AndonCustomBlinkDisabled, then AndonCustomSolidEnabled; Blinking to any value other
            // than Solid adds only the disable entry; a change between two values that are neither
            // Blinking nor Solid adds nothing.
            if (update.AndonLightBehavior != old.AndonLightBehavior)
            {
                if (old.AndonLightBehavior == ToolControlSystem.Enums.StatusTypeAndonCustomBehaviors.Blinking)
                {
                    result.Add(StatusTypeLogBuilder.AndonCustomBlinkDisabled(info.LogTime, info.EmployeeId, update.Id));
                }

                if (old.AndonLightBehavior == ToolControlSystem.Enums.StatusTypeAndonCustomBehaviors.Solid)
                {
                    result.Add(StatusTypeLogBuilder.AndonCustomSolidDisabled(info.LogTime, info.EmployeeId, update.Id));
                }

                if (update.AndonLightBehavior == ToolControlSystem.Enums.StatusTypeAndonCustomBehaviors.Blinking)
                {
                    result.Add(StatusTypeLogBuilder.AndonCustomBlinkEnabled(info.LogTime, info.EmployeeId, update.Id));
                }

                if (update.AndonLightBehavior == ToolControlSystem.Enums.StatusTypeAndonCustomBehaviors.Solid)
                {
                    result.Add(StatusTypeLogBuilder.AndonCustomSolidEnabled(info.LogTime, info.EmployeeId, update.Id));
                }
            }

            // Unlike the other booleans, the entry here is chosen from the old value; because the
            // two differ, old true means the flag is now off, so the result is the same.
            if (update.SuppressCustomBehavior != old.SuppressCustomBehavior)
            {
                if (old.SuppressCustomBehavior)
                {
                    result.Add(StatusTypeLogBuilder.SuppressAndonCustomDisabled(info.LogTime, info.EmployeeId, update.Id));
                }
                else
                {
                    result.Add(StatusTypeLogBuilder.SuppressAndonCustomEnabled(info.LogTime, info.EmployeeId, update.Id));
                }
            }

            if (update.SupportedDevices != old.SupportedDevices)
            {
                // XOR leaves set exactly the bits that differ between the two versions. Example,
                // with Toolbox, Locker and Portal as separate bits: old Toolbox|Locker and new
                // Locker|Portal give diff Toolbox|Portal, which adds ToolboxDeviceDisabled and
                // then PortalDeviceEnabled, while the unchanged Locker adds nothing.
                var diff = update.SupportedDevices ^ old.SupportedDevices;

                // Each flag below follows the same pattern: a bit that differs and is now clear in
                // the update was switched off, otherwise it was switched on. A differing bit that
                // matches none of the flags tested here adds no entry.
                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.Toolbox) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.Toolbox) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.ToolboxDeviceDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.ToolboxDeviceEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.Locker) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.Locker) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.LockerDeviceDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.LockerDeviceEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.ToolCrib) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.ToolCrib) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.ToolCribDeviceDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.ToolCribDeviceEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.LockerHubDeviceDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.LockerHubDeviceEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.Portal) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.Portal) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.PortalDeviceDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.PortalDeviceEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.KeylessEntrySystems) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.KeylessEntrySystems) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.KeylessEntryDeviceDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.KeylessEntryDeviceEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                // The _Tool flags are tested on their own, apart from the device flags above, so
                // switching a device and its tool flag together produces two separate entries.
                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.Toolbox_Tool) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.Toolbox_Tool) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.ToolboxToolDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.ToolboxToolEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.Locker_Tool) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.Locker_Tool) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.LockerToolDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.LockerToolEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.ToolCrib_Tool) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.ToolCrib_Tool) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.ToolCribToolDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.ToolCribToolEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub_Tool) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub_Tool) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.LockerHubToolDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.LockerHubToolEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                // LockerHub has three flags: device, tool and tool drop-off. Each one is logged
                // independently of the others.
                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub_ToolDropOff) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub_ToolDropOff) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.LockerHubToolDropOffDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.LockerHubToolDropOffEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.Portal_Tool) != 0)
                {
                    if ((update.SupportedDevices & ToolControlSystem.Enums.StatusTypeSupportedDevices.Portal_Tool) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.PortalToolDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.PortalToolEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }
            }

            // IssueLockOut uses the same flag enum as SupportedDevices, but only the
            // LockerHub_Tool bit is logged. A change limited to other bits passes this outer check
            // yet adds no entry.
            if (update.IssueLockOut != old.IssueLockOut)
            {
                // Same XOR technique as for SupportedDevices; only the bits that changed between
                // the two versions remain set in diff.
                var diff = update.IssueLockOut ^ old.IssueLockOut;

                if ((diff & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub_Tool) != 0)
                {
                    if ((update.IssueLockOut & ToolControlSystem.Enums.StatusTypeSupportedDevices.LockerHub_Tool) == 0)
                    {
                        result.Add(StatusTypeLogBuilder.IssuedToolLockoutLockerHubToolDisabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                    else
                    {
                        result.Add(StatusTypeLogBuilder.IssuedToolLockoutLockerHubToolEnabled(info.LogTime, info.EmployeeId, update.Id));
                    }
                }
            }

            // Texts are compared only when both versions have them. If either side is null, no
            // text entries are added, even when the text was added or removed as a whole.
            if (update.AbbrevText != null && old.AbbrevText != null)
            {
                // CustomTextChangeLogger yields one item per changed language with its old and new
                // text, and each item becomes one abbreviation entry.
                foreach (var changeInfo in CustomTextChangeLogger.LogChanges(update.AbbrevText, old.AbbrevText))
                {
                    result.Add(StatusTypeLogBuilder.AbbrevTextChanged(info.LogTime, info.EmployeeId, update.Id, changeInfo.Language, changeInfo.OldText, changeInfo.NewText));
                }
            }

            if (update.NameText != null && old.NameText != null)
            {
                foreach (var changeInfo in CustomTextChangeLogger.LogChanges(update.NameText, old.NameText))
                {
                    // Name text changes use CustomTextChanged, while abbreviation changes above
                    // use AbbrevTextChanged, so the two kinds stay distinguishable in the log.
                    result.Add(StatusTypeLogBuilder.CustomTextChanged(info.LogTime, info.EmployeeId, update.Id, changeInfo.Language, changeInfo.OldText, changeInfo.NewText));
                }
            }

            // The list is empty when no compared setting differs. The caller decides what to do
            // with the entries, since none is written here.
            return result;
        }
    }
}
