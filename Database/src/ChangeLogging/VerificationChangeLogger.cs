/*
 * Compares a verification update with its previous state and builds one event log entry for each
 * differing property. With no previous state, Added is logged first and the update is then
 * compared against a blank verification with the same Id. So properties that differ from a fresh
 * object's defaults are logged as well.
 */
using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	// ReSharper disable once InconsistentNaming
	public static class VerificationChangeLogger
	{
		public static List<WcfEventLog> LogChanges(this WcfVerification update, WcfVerification old, LogInfo info)
		{
			var eventLogs = new List<WcfEventLog>();
			if (old == null)
			{
				eventLogs.Add(
					VerificationLogBuilder.Added(
						info.LogTime,
						info.EmployeeId,
						update.Id,
						update.Name));
				// The placeholder gets a non-null CustomText so that the custom text comparison
				// below still runs for new verifications.
				old = new WcfVerification { Id = update.Id, CustomText = new WcfCustomText() };
			}

			if (update.Description != old.Description)
				eventLogs.Add(
					VerificationLogBuilder.DescriptionChanged(
						info.LogTime,
						info.EmployeeId,
						update.Id,
						update.Name,
						old.Description,
						update.Description));
			if (update.Name != old.Name)
				eventLogs.Add(
					VerificationLogBuilder.NameChanged(
						info.LogTime,
						info.EmployeeId,
						update.Id,
						update.Name,
						old.Name,
						update.Name));
			// Sound and image flags are logged only as having changed, without old or new values.
			if (update.SoundUpdated != old.SoundUpdated)
				eventLogs.Add(
					VerificationLogBuilder.SoundUpdatedChanged(
						info.LogTime,
						info.EmployeeId,
						update.Id,
						update.Name));
			if (update.ImageUpdated != old.ImageUpdated)
				eventLogs.Add(
					VerificationLogBuilder.ImageUpdatedChanged(
						info.LogTime,
						info.EmployeeId,
						update.Id,
						update.Name));

			// Skipped when either side has no custom text; only the new text per language is
			// logged.
			if (update.CustomText != null && old.CustomText != null)
				foreach (var changeInfo in CustomTextChangeLogger.LogChanges(update.CustomText, old.CustomText))
					eventLogs.Add(
						VerificationLogBuilder.CustomTextChanged(
							info.LogTime,
							info.EmployeeId,
							update.Id,
							update.Name,
							changeInfo.Language,
							changeInfo.NewText));

			if (update.DualUserVerify != old.DualUserVerify)
				eventLogs.Add(
					VerificationLogBuilder.DualUserVerifyChanged(
						info.LogTime,
						info.EmployeeId,
						update.Id,
						update.DualUserVerify,
						update.Name));

			// Of the option flags, only an ImageCapture difference produces an entry; other flag
			// changes log nothing.
			if (update.Options != old.Options)
			{
				if (update.Options.HasFlag(VerificationOptions.ImageCapture) != old.Options.HasFlag(VerificationOptions.ImageCapture))
					eventLogs.Add(
						VerificationLogBuilder.ImageCaptureChanged(
							info.LogTime,
							info.EmployeeId,
							update.Id,
							update.Options.HasFlag(VerificationOptions.ImageCapture),
							update.Name));
			}

			return eventLogs;
		}
	}
}
