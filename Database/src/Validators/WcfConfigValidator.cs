/*
 * Checks a WcfConfig before it is saved. A delete is checked only against the root location; any
 * other update runs every field check in turn, and each check appends at most one error carrying
 * the item's LocationId, so one call reports all failures. Enum fields must match a named member,
 * flag fields must fit in their low bits, and numeric ranges go through the Validate* helpers,
 * whose timeout variants all route through ValidateTimeout.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;


namespace Database.Validators
{
	public static class WcfConfigValidator
	{
		public static readonly int MIN_ARCHIVE_IMAGE_JPEG_QUALITY = 25;
		public static readonly int MAX_ARCHIVE_IMAGE_JPEG_QUALITY = 75;

		public static readonly int MIN_INACTIVITY_TIMEOUT_SECONDS = 15;
		/// <summary>
		/// int.MaxValue / 1000 is 2,147,483 seconds, so the value times 1000 (2,147,483,000) still
		/// fits in an int; the other timeout maximums use the same bound.
		/// </summary>
		public static readonly int MAX_INACTIVITY_TIMEOUT_SECONDS = int.MaxValue / 1000;

		public static readonly int MIN_DRAWER_OPEN_TIMEOUT_SECONDS = 15;
		public static readonly int MAX_DRAWER_OPEN_TIMEOUT_SECONDS = int.MaxValue / 1000;

		public static readonly int MIN_CRIB_SESSION_TIMEOUT_SECONDS = 15;
		public static readonly int MAX_CRIB_SESSION_TIMEOUT_SECONDS = int.MaxValue / 1000;

		public static readonly int MIN_ADMIN_SESSION_TIMEOUT_SECONDS = 60;
		public static readonly int MAX_ADMIN_SESSION_TIMEOUT_SECONDS = int.MaxValue / 1000;

		public static readonly int MIN_PORTAL_SESSION_TIMEOUT_SECONDS = 15;
		public static readonly int MAX_PORTAL_SESSION_TIMEOUT_SECONDS = int.MaxValue / 1000;

		private static readonly int MIN_REBOOT_DAY_TIME_MINUTES = 0;
		/// <summary>
		/// 7 × 24 × 60 − 1 = 10,079, the last minute of a week counted from 0.
		/// </summary>
		private static readonly int MAX_REBOOT_DAY_TIME_MINUTES = 7 * 24 * 60 - 1;

		public static List<ValidationError> Validate(this WcfConfig item, DbConnection dbConnection)
		{
			item.CleanUpStringProperties();

			var eList = new List<ValidationError>();

			// Deletes skip every field check; the only thing refused is removing the root
			// location.
			if (item.Delete)
			{
				if (item.LocationId == ToolControlSystem.EventLog.EventLog.ROOT_LOCATION_ID)
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.ConstraintViolation, FieldTypes.Location, "Top Level"));
				}
			}
			else
			{
				// IsDefined passes only values equal to a named enum member, so any other integer
				// cast into the enum is reported.
				if ( !System.Enum.IsDefined(typeof(AudioAlertLevel), item.AudioAlertLevel) )
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.AudioAlertLevel.ToString(), "AudioAlertLevel"));
				}

				if (!System.Enum.IsDefined(typeof(Languages), item.Language))
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.Language.ToString(), GUIStrings.Language));
				}

				if ( !System.Enum.IsDefined(typeof(IssuedToolLockOutMode), item.IssuedToolLockOut) )
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.IssuedToolLockOut.ToString(), GUIStrings.IssuedToolLockOut));
				}

				if (!System.Enum.IsDefined(typeof(WorkOrderUiOptions), item.WorkOrderUiOption))
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.WorkOrderUiOption.ToString(), GUIStrings.WorkOrderEntryUiStyle));
				}

				if (!System.Enum.IsDefined(typeof(WorkLocationPromptOptions), item.WorkLocationPromptOptions))
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.WorkLocationPromptOptions.ToString(), GUIStrings.WorkLocationPromptOption));
				}

				if (!ValidateDrawerOpenTimeout(item.DrawerOpenTimeoutSeconds, item.LocationId, out var err))
				{
					eList.Add(err);
				}

				if (!ValidateInactivityTimeout(item.InactivityTimeoutSeconds, item.LocationId, out err))
				{
					eList.Add(err);
				}

				// Keyless entry is held to the same bounds and reported under the same field as
				// the general inactivity timeout.
				if (!ValidateInactivityTimeout(item.KeylessEntryInactivityTimeoutSeconds, item.LocationId, out err))
				{
					eList.Add(err);
				}

				if (!ValidateCribSessionTimeout(item.CribSessionTimeoutSeconds, item.LocationId, out err))
				{
					eList.Add(err);
				}

				if (!ValidateAdminSessionTimeout(item.AdminSessionTimeoutSeconds, item.LocationId, out err))
				{
					eList.Add(err);
				}

				if (!ValidatePortalSessionTimeout(item.PortalSessionTimeoutSeconds, item.LocationId, out err))
				{
					eList.Add(err);
				}

				if (!ValidateArchiveImageQuality(item.ArchiveImageQuality, item.LocationId, out err))
				{
					eList.Add(err);
				}

				// Only the low four bits may be set: 0x0 to 0xF pass, 0x10 fails.
				if ( ((int)item.ToolScanActions & ~0xf) != 0 )
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.ToolScanActions.ToString(), "ToolScanActions"));
				}

				// Only the low two bits may be set, so the values 0 to 3 pass.
				if (((int)item.ToolConfirms & ~0x3) != 0)
				{
					eList.Add(new ValidationError(item.LocationId, ValidationErrorTypes.Invalid, FieldTypes.General, item.ToolConfirms.ToString(), "ToolConfirms"));
				}

				if (!ValidateRebootDayTimeMinutes(item.RebootDayTimeMinutes, item.LocationId, out err))
				{
					eList.Add(err);
				}


			}

			return eList;
		}


		/// <summary>
		/// The range is 25..75 inclusive, with no exemption for zero, unlike the timeouts.
		/// </summary>
		public static bool ValidateArchiveImageQuality(int archiveImageQuality, int locationId, out ValidationError error)
		{
			if (archiveImageQuality < MIN_ARCHIVE_IMAGE_JPEG_QUALITY || archiveImageQuality > MAX_ARCHIVE_IMAGE_JPEG_QUALITY)
			{
				error = new ValidationError(locationId, ValidationErrorTypes.Invalid, FieldTypes.ArchiveImageQuality, archiveImageQuality.ToString(), $"{MIN_ARCHIVE_IMAGE_JPEG_QUALITY} - {MAX_ARCHIVE_IMAGE_JPEG_QUALITY}");
				return false;
			}

			error = null;
			return true;
		}

		public static bool ValidateInactivityTimeout(int inactivityTimeoutSeconds, int locationId, out ValidationError error)
		{
			return ValidateTimeout(inactivityTimeoutSeconds, locationId, MIN_INACTIVITY_TIMEOUT_SECONDS, MAX_INACTIVITY_TIMEOUT_SECONDS, FieldTypes.InactivityTimeoutDuration, out error);
		}

		public static bool ValidateDrawerOpenTimeout(int drawerOpenTimeoutSeconds, int locationId, out ValidationError error)
		{
			return ValidateTimeout(drawerOpenTimeoutSeconds, locationId, MIN_DRAWER_OPEN_TIMEOUT_SECONDS, MAX_DRAWER_OPEN_TIMEOUT_SECONDS, FieldTypes.DrawerOpenTimeoutDuration, out error);
		}

		public static bool ValidateCribSessionTimeout(int cribSessionTimeoutSeconds, int locationId, out ValidationError error)
		{
			return ValidateTimeout(cribSessionTimeoutSeconds, locationId, MIN_CRIB_SESSION_TIMEOUT_SECONDS, MAX_CRIB_SESSION_TIMEOUT_SECONDS, FieldTypes.CribSessionTimeoutDuration, out error);
		}

		public static bool ValidateAdminSessionTimeout(int adminSessionTimeoutSeconds, int locationId, out ValidationError error)
		{
			return ValidateTimeout(adminSessionTimeoutSeconds, locationId, MIN_ADMIN_SESSION_TIMEOUT_SECONDS, MAX_ADMIN_SESSION_TIMEOUT_SECONDS, FieldTypes.AdminSessionTimeoutDuration, out error);
		}

		/// <summary>
		/// Uses the same field as the seconds variant, with the bounds divided by 60 in integer
		/// division: 60 / 60 = 1 and 2,147,483 / 60 = 35,791.
		/// </summary>
		public static bool ValidateAdminSessionTimeout_Minutes(int adminSessionTimeoutMinutes, int locationId, out ValidationError error)
		{
			return ValidateTimeout(adminSessionTimeoutMinutes, locationId, MIN_ADMIN_SESSION_TIMEOUT_SECONDS / 60, MAX_ADMIN_SESSION_TIMEOUT_SECONDS / 60, FieldTypes.AdminSessionTimeoutDuration, out error);
		}

		public static bool ValidatePortalSessionTimeout(int portalSessionTimeoutSeconds, int locationId, out ValidationError error)
		{
			return ValidateTimeout(portalSessionTimeoutSeconds, locationId, MIN_PORTAL_SESSION_TIMEOUT_SECONDS, MAX_PORTAL_SESSION_TIMEOUT_SECONDS, FieldTypes.PortalSessionTimeoutDuration, out error);
		}

		/// <summary>
		/// Zero passes whatever the bounds; any other value must lie within min..max inclusive, so
		/// an admin timeout of 30 fails while 0 and 60 pass.
		/// </summary>
		private static bool ValidateTimeout(int timeoutSeconds, int locationId, int minValue, int maxValue, FieldTypes field, out ValidationError error)
		{
            if (timeoutSeconds != 0 && (timeoutSeconds < minValue || timeoutSeconds > maxValue))
			{
				error = new ValidationError(locationId, ValidationErrorTypes.Invalid, field, timeoutSeconds.ToString(), $"{minValue} - {maxValue}");
				return false;
			}

			error = null;
			return true;
		}

		/// <summary>
		/// A null value passes, because lifted comparisons with null are false, so neither bound
		/// trips.
		/// </summary>
		private static bool ValidateRebootDayTimeMinutes(int? rebootDayTimeMinutes, int locationId, out ValidationError error)
		{
			if ((rebootDayTimeMinutes < MIN_REBOOT_DAY_TIME_MINUTES) || (rebootDayTimeMinutes > MAX_REBOOT_DAY_TIME_MINUTES))
			{
				error = new ValidationError(locationId, ValidationErrorTypes.Invalid, FieldTypes.General, rebootDayTimeMinutes.ToString(), $"{nameof(WcfConfig.RebootDayTimeMinutes)}: {MIN_REBOOT_DAY_TIME_MINUTES} - {MAX_REBOOT_DAY_TIME_MINUTES}");
				return false;
			}

			error = null;
			return true;
		}
	}
}
