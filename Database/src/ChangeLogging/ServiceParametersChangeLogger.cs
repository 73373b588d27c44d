/*
 * Compares an incoming service-parameter update with the stored parameters and returns event-log
 * entries that carry only info.LogTime and info.EmployeeId. Each group or value in update is
 * compared only when update supplies it; a null field there means that setting is not being
 * changed. A null stored object is replaced by a default instance. A missing stored sub-group is
 * filled with a new default object, and this assignment is made on the old object the caller
 * passed in. Entries are added in the order the settings are checked.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
   public static class ServiceParametersChangeLogger
   {
      /// <summary>
      /// smtpPassword is handled apart from SmtpParams. Any non-blank value counts as a password
      /// change; it is not compared with anything and is not passed to the log builder.
      /// </summary>
      public static List<WcfEventLog> LogChanges(this WcfServiceParameters update, string smtpPassword,
         WcfServiceParameters old, LogInfo info)
      {
         var ret = new List<WcfEventLog>();
         if (old == null)
         {
            // With a default instance, every value supplied in update is compared against
            // defaults, so a first save logs whichever settings differ from those defaults.
            old = new WcfServiceParameters();
         }

         if (update.DeviceServiceParams != null)
         {
            // Written on the caller's old object, so after this call old.DeviceServiceParams is no
            // longer null when update had device service parameters.
            if (old.DeviceServiceParams == null)
               old.DeviceServiceParams = new DeviceServiceLockoutParameters();

            if (update.DeviceServiceParams.Access != old.DeviceServiceParams.Access)
            {
               // Only the fact of an access change is logged; neither value is passed.
               ret.Add(ParameterLogBuilder.DeviceServiceAccessChanged(info.LogTime, info.EmployeeId));
            }

            if (update.DeviceServiceParams.AllowedAttempts != old.DeviceServiceParams.AllowedAttempts)
            {
               ret.Add(ParameterLogBuilder.DeviceServiceLockoutAttemptsChanged(info.LogTime, info.EmployeeId,
                  old.DeviceServiceParams.AllowedAttempts.ToString(),
                  update.DeviceServiceParams.AllowedAttempts.ToString()));
            }

            if (update.DeviceServiceParams.Enabled != old.DeviceServiceParams.Enabled)
            {
               // The new value alone decides which entry is written, Enabled or Disabled.
               if (update.DeviceServiceParams.Enabled)
               {
                  ret.Add(ParameterLogBuilder.DeviceServiceLockoutEnabled(info.LogTime, info.EmployeeId));
               }
               else
               {
                  ret.Add(ParameterLogBuilder.DeviceServiceLockoutDisabled(info.LogTime, info.EmployeeId));
               }
            }

            if (update.DeviceServiceParams.LockoutDuration != old.DeviceServiceParams.LockoutDuration)
            {
               ret.Add(ParameterLogBuilder.LockoutDurationChanged(info.LogTime, info.EmployeeId,
                  old.DeviceServiceParams.LockoutDuration.ToString(),
                  update.DeviceServiceParams.LockoutDuration.ToString()));
            }
         }

         if (update.SmtpParams != null)
         {
            if (old.SmtpParams == null)
               old.SmtpParams = new SmtpParameters();

            if (update.SmtpParams.FromAddress != old.SmtpParams.FromAddress)
            {
               ret.Add(ParameterLogBuilder.SMTPFromAddressChanged(info.LogTime, info.EmployeeId,
                  old.SmtpParams.FromAddress, update.SmtpParams.FromAddress));
            }

            if (update.SmtpParams.FromName != old.SmtpParams.FromName)
            {
               ret.Add(ParameterLogBuilder.SMTPFromNameChanged(info.LogTime, info.EmployeeId, old.SmtpParams.FromName,
                  update.SmtpParams.FromName));
            }

            // Host name and port share one entry, so a change to either one logs both the old and
            // new name-and-port pairs.
            if (update.SmtpParams.HostName != old.SmtpParams.HostName || update.SmtpParams.HostPort != old.SmtpParams.HostPort)
            {
               ret.Add(ParameterLogBuilder.SMTPHostChanged(info.LogTime, info.EmployeeId, old.SmtpParams.HostName,
                  old.SmtpParams.HostPort, update.SmtpParams.HostName, update.SmtpParams.HostPort));
            }

            if (!string.IsNullOrWhiteSpace(smtpPassword))
            {
               ret.Add(ParameterLogBuilder.SMTPPasswordChanged(info.LogTime, info.EmployeeId));
            }

            if (update.SmtpParams.UserName != old.SmtpParams.UserName)
            {
               ret.Add(ParameterLogBuilder.SMTPUsernameChanged(info.LogTime, info.EmployeeId, old.SmtpParams.UserName,
                  update.SmtpParams.UserName));
            }

            if (update.SmtpParams.UseSsl != old.SmtpParams.UseSsl)
            {
               // The builder receives only the stored UseSsl value.
               ret.Add(ParameterLogBuilder.SMTPUseSslChanged(info.LogTime, info.EmployeeId, old.SmtpParams.UseSsl));
            }
         }

         if (update.AuthenticationParams != null)
         {
            if (old.AuthenticationParams == null)
               old.AuthenticationParams = new AuthenticationParameters();

            if (update.AuthenticationParams.Mode != old.AuthenticationParams.Mode)
            {
               ret.Add(ParameterLogBuilder.AuthenticationModeChanged(info.LogTime, info.EmployeeId,
                  old.AuthenticationParams.Mode.ToString(), update.AuthenticationParams.Mode.ToString()));
            }

            // A null domain list in update leaves the domains untouched. When both lists exist,
            // Except gives the set difference with ordinal, case-sensitive string comparison and
            // drops duplicates. For example, old {a, b} and new {b, c} give Deleted a and then
            // Added c.
            if (update.AuthenticationParams.UserDomains != null)
            {
               if (old.AuthenticationParams.UserDomains != null)
               {
                  foreach (string removedDomain in old.AuthenticationParams.UserDomains.Except(update.AuthenticationParams.UserDomains))
                  {
                     ret.Add(UserDomainLogBuilder.Deleted(info.LogTime, info.EmployeeId, removedDomain));
                  }

                  foreach (string addedDomain in update.AuthenticationParams.UserDomains.Except(old.AuthenticationParams.UserDomains))
                  {
                     ret.Add(UserDomainLogBuilder.Added(info.LogTime, info.EmployeeId, addedDomain));
                  }
               }
               else
               {
                  // With no stored list, every domain in update is logged as added, including any
                  // repeated ones.
                  foreach (string addedDomain in update.AuthenticationParams.UserDomains)
                  {
                     ret.Add(UserDomainLogBuilder.Added(info.LogTime, info.EmployeeId, addedDomain));
                  }
               }
            }
         }

         if (update.DeviceBanner != null)
         {
            if (update.DeviceBanner != old.DeviceBanner)
            {
               // An empty new banner logs Disabled with the old text. An empty old banner logs
               // Enabled with the new text. Any other difference logs Changed with only the new
               // text.
               if (string.IsNullOrEmpty(update.DeviceBanner))
               {
                  ret.Add(ParameterLogBuilder.DeviceBannerDisabled(info.LogTime, info.EmployeeId, old.DeviceBanner));
               }
               else if (string.IsNullOrEmpty(old.DeviceBanner))
               {
                  ret.Add(ParameterLogBuilder.DeviceBannerEnabled(info.LogTime, info.EmployeeId, update.DeviceBanner));
               }
               else
               {
                  ret.Add(ParameterLogBuilder.DeviceBannerChanged(info.LogTime, info.EmployeeId, update.DeviceBanner));
               }
            }
         }

         if (update.DeviceBannerFontSize.HasValue)
         {
            // A stored null font size counts as 28, both in the comparison and as the reported old
            // value. For example, old null and update 28 give no entry, while old null and update
            // 32 give 28 → 32.
            if (update.DeviceBannerFontSize != (old.DeviceBannerFontSize ?? 28))
            {
               ret.Add(ParameterLogBuilder.DeviceBannerFontSizeChanged(info.LogTime, info.EmployeeId,
                  old.DeviceBannerFontSize ?? 28, update.DeviceBannerFontSize.Value));
            }
         }

         if (update.DeviceBatteryControlShutdownDelaySeconds.HasValue)
         {
            // Lifted nullable comparison treats a stored null as different from any supplied
            // value; the stored null is then reported as 0.
            if (update.DeviceBatteryControlShutdownDelaySeconds != old.DeviceBatteryControlShutdownDelaySeconds)
            {
               ret.Add(ParameterLogBuilder.DeviceBatteryControlShutdownDelaySecondsChanged(info.LogTime, info.EmployeeId,
                  old.DeviceBatteryControlShutdownDelaySeconds ?? 0,
                  update.DeviceBatteryControlShutdownDelaySeconds.Value));
            }
         }

         if (update.IssuedToolsPastDueTimeLength.HasValue)
         {
            if (update.IssuedToolsPastDueTimeLength != old.IssuedToolsPastDueTimeLength)
            {
               // Both lengths are logged as text, with a stored null shown as "0".
               ret.Add(ParameterLogBuilder.IssuedToolsPastDueTimeLengthChanged(info.LogTime, info.EmployeeId,
                  (old.IssuedToolsPastDueTimeLength ?? 0).ToString(), update.IssuedToolsPastDueTimeLength.Value.ToString()));
            }
         }

         if (update.MaintenanceDateLockout.HasValue)
         {
            if (update.MaintenanceDateLockout != old.MaintenanceDateLockout)
            {
               // The new value alone picks the Enabled or Disabled entry.
               if (update.MaintenanceDateLockout.Value)
               {
                  ret.Add(ParameterLogBuilder.MaintenanceDateLockoutEnabled(info.LogTime, info.EmployeeId));
               }
               else
               {
                  ret.Add(ParameterLogBuilder.MaintenanceDateLockoutDisabled(info.LogTime, info.EmployeeId));
               }
            }
         }

         if (update.TrackingBagsAutoCreate.HasValue)
         {
            if (update.TrackingBagsAutoCreate != old.TrackingBagsAutoCreate)
            {
               // Only the new auto-create setting is passed to the builder.
               ret.Add(ParameterLogBuilder.TrackingBagAutoCreateChanged(info.LogTime, info.EmployeeId,
                  update.TrackingBagsAutoCreate.Value));
            }
         }

         if (update.UserDefinedFieldTitleTool01 != null)
         {
            // An empty string in update is not null, so it is still compared, and it differs from
            // a stored null.
            if (update.UserDefinedFieldTitleTool01 != old.UserDefinedFieldTitleTool01)
            {
               ret.Add(ParameterLogBuilder.UserDefinedFieldTitle01Changed(info.LogTime, info.EmployeeId,
                  old.UserDefinedFieldTitleTool01, update.UserDefinedFieldTitleTool01));
            }
         }

         if (update.UserDefinedFieldTitleTool02 != null)
         {
            if (update.UserDefinedFieldTitleTool02 != old.UserDefinedFieldTitleTool02)
            {
               ret.Add(ParameterLogBuilder.UserDefinedFieldTitle02Changed(info.LogTime, info.EmployeeId,
                  old.UserDefinedFieldTitleTool02, update.UserDefinedFieldTitleTool02));
            }
         }

         if (update.ToolDisplayFormattingPrimary != null)
         {
            if (update.ToolDisplayFormattingPrimary != old.ToolDisplayFormattingPrimary)
            {
               ret.Add(ParameterLogBuilder.ToolDisplayFormattingPrimaryChanged(info.LogTime, info.EmployeeId,
                  old.ToolDisplayFormattingPrimary, update.ToolDisplayFormattingPrimary));
            }
         }

         if (update.ToolDisplayFormattingDetails != null)
         {
            if (update.ToolDisplayFormattingDetails != old.ToolDisplayFormattingDetails)
            {
               ret.Add(ParameterLogBuilder.ToolDisplayFormattingDetailsChanged(info.LogTime, info.EmployeeId,
                  old.ToolDisplayFormattingDetails, update.ToolDisplayFormattingDetails));
            }
         }

         if (update.BadgeScannerFormat != null)
         {
            // A new timestamp on an active format logs a clear of the old one, then a set of the
            // new one. A missing stored format counts as inactive.
            if (old.BadgeScannerFormat?.Active == true &&
                (!update.BadgeScannerFormat.Active || update.BadgeScannerFormat.ConfigFileTimeStamp != old.BadgeScannerFormat.ConfigFileTimeStamp))
            {
               ret.Add(ParameterLogBuilder.BadgeFormattingCleared(info.LogTime, info.EmployeeId, old.BadgeScannerFormat.ConfigFileTimeStamp));
            }
            // Worked cases: old active at T1 and update active at T2 give Cleared(T1) then
            // Set(T2). Old active and update inactive give only Cleared. Old inactive or missing
            // and update active give only Set. Both inactive, or both active with the same
            // timestamp, give nothing.
            if (update.BadgeScannerFormat.Active &&
                (old.BadgeScannerFormat?.Active != true || update.BadgeScannerFormat.ConfigFileTimeStamp != old.BadgeScannerFormat.ConfigFileTimeStamp))
            {
               ret.Add(ParameterLogBuilder.BadgeFormattingSet(info.LogTime, info.EmployeeId, update.BadgeScannerFormat.ConfigFileTimeStamp));
            }
         }

         // The list is empty when update supplies nothing, or when nothing it supplies differs.
         return ret;
      }
   }
}
