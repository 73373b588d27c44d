/*
 * Validates a scheduled report's report reference, description, destination and schedule fields,
 * adding one error for each rule broken.
 */
using System.Collections.Generic;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ScheduledReport = ToolControlSystem.Wcf.WcfScheduledReport;

namespace Database.Validators
{
	public static class WcfScheduledReportValidator
	{
		public const int SCHEDULEDREPORT_DESCRIPTION_MAX_LENGTH = 255;
		public static List<ValidationError> Validate(this ScheduledReport item, System.Data.Common.DbConnection dbConnection, bool isServiceDb)
		{
			item.CleanUpStringProperties();
			List<ValidationError> errors = new List<ValidationError>();

			// Setting both report ids is the only error here; leaving both null passes.
			if (item.ReportStandardId != null && item.ReportCustomId != null)
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Invalid, FieldTypes.Default, item.ReportStandardId.ToString(), nameof(item.ReportStandardId)));

			// A null or empty description gets a Null error; only a non-empty one is length
			// checked, with 255 as the maximum.
			if (string.IsNullOrEmpty(item.Description)) {
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Null, FieldTypes.Description, item.Description, null));
			}
			else if (item.Description.Length > SCHEDULEDREPORT_DESCRIPTION_MAX_LENGTH) {
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Description, item.Description,
					$"{GUIStrings.Max} = {SCHEDULEDREPORT_DESCRIPTION_MAX_LENGTH}"));
			}

			// As for notifications, exactly one of employee or group must be the destination.
			if (item.DestEmployeeId == null && item.DestGroupId == null)
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Null, FieldTypes.NotificationDestination, string.Empty, null));
			if (item.DestEmployeeId != null && item.DestGroupId != null)
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Invalid, FieldTypes.NotificationDestination, item.DestEmployeeId.ToString(), null));

			// Accepted values run from 1 to 255; 0 and 256 fail, and null skips the check.
			if (item.DayOfWeek != null && (item.DayOfWeek <= 0 || item.DayOfWeek >= 256))
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Invalid, FieldTypes.DayOfWeek, item.DayOfWeek.ToString(), null));
			// A day of month is valid from 1 to 31 or exactly -1, so 0 and 32 fail.
			if (item.DayOfMonth != null && ((item.DayOfMonth < 1 && item.DayOfMonth != -1) || item.DayOfMonth > 31))
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Invalid, FieldTypes.DayOfMonth, item.DayOfMonth.ToString(), null));
			// The range 0 to 1439 fits the 1440 minutes of a day, so 23:59 is 1439 and 1440 fails.
			if (item.TimeOfDayMinutes < 0 || item.TimeOfDayMinutes >= 1440)
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Invalid, FieldTypes.TimeOfDayMin, item.TimeOfDayMinutes.ToString(), null));

			return errors;
		}
	}
}
