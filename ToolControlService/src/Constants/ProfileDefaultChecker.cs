/*
 * Checks the active protected profiles, then their granting entries, and applies each correction
 * that ProfilesTableFiller reports through the matching service updater. Profile fixes run before
 * granting fixes. A trace of every step, including any error, is built up in a StringBuilder and
 * written to the log once at the end.
 */
using System;
using System.Data.Common;
using System.Text;
using Database.ChangeLogging;
using Database.Getters;
using Database.TableFillers;
using Database.Update;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Constants
{
	public static class ProfileDefaultChecker
	{
		/// <summary>
		/// Make sure that the protected profile has the proper granting permissions.
		/// </summary>
		/// <param name="dbConnection">The connection to the Database.</param>
		public static void VerifyAndFixDefaultProfiles(DbConnection dbConnection)
		{
			StringBuilder trackString = new StringBuilder("Starting");
			try
			{
				// One LogInfo is created here and shared by every update below, so all corrections
				// in a run carry the same timestamp.
				LogInfo changeLoggingInfo = new LogInfo(dbConnection, -1, DateTime.UtcNow);
				WcfProfileGetter protectedProfiles = new WcfProfileGetter(dbConnection);
				var em = protectedProfiles.FilterByActive();
				trackString.AppendLine("Validating protected profiles in db");
				foreach (WcfProfile updates in ProfilesTableFiller.GetUpdatesToProtectedProfiles(em, trackString))
				{
					trackString.AppendLine(updates.LogInfo());
					new ProfileServiceUpdater(updates).ManageUpdate(changeLoggingInfo);
				}
				// Runs after all profile fixes, so the granting check follows any profile changes
				// made above.
				trackString.AppendLine("Validating granting profiles for protected profiles in db");
				ProfilesGrantingDb profGrip = new ProfilesGrantingDb(dbConnection);
				foreach (WcfProfilesGrantingUpdate updates in
					ProfilesTableFiller.GetUpdatesToProtectedProfilesGranting(protectedProfiles.FilterByActive(),
						profGrip, trackString))
				{
					trackString.AppendLine(updates.LogInfo());
					new ProfilesGrantingServiceUpdater(updates).ManageUpdate(changeLoggingInfo);
				}
				trackString.AppendLine("Finished validating protected profiles and granting");
			}
			catch (Exception e)
			{
				trackString.AppendLine($"Error: {e}");
				// The bare throw keeps the original stack trace after the error is added to the
				// trace.
				throw;
			}
			finally
			{
				// Runs on success and on failure, so the trace is logged even when an exception
				// escapes.
				Common.Log.Write(trackString.ToString());
			}
		}
	}
}
