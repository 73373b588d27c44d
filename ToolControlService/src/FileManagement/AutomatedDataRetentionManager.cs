using System;
using System.Data.Common;

using Common;

using Database;
using Database.Update;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;

namespace ToolControlService.FileManagement
{
    public class AutomatedDataRetentionManager : IDisposable
    {
        private ServicePreferences mServicePreferences;
        private DbConnectionStringBuilder mDbConnectionString;
        private readonly object mLockObject = new object();
        private bool mIsProcessing;

        /// <summary>
        /// Initializes the manager
        /// </summary>
        /// <param name="servicePreferences">the service preferences to use</param>
        /// <param name="dbConnectionStringBuilder">the DB connection string to use</param>
        public AutomatedDataRetentionManager(ServicePreferences servicePreferences, DbConnectionStringBuilder dbConnectionStringBuilder)
        {
            mServicePreferences = servicePreferences;
            mDbConnectionString = dbConnectionStringBuilder;
        }

        /// <summary>
        /// handles automated deletion of older data
        /// </summary>
        public void AutomatedDataCleanup()
        {
            // The flag is checked and set under the lock, so an overlapping timer call returns at
            // once instead of running the cleanup twice.
            lock(mLockObject)
            {
                if (mIsProcessing)
                {
                    Log.Write("AutomatedDataCleanup returned in the lock because mIsProcessing is true");
                    return;
                }
                mIsProcessing = true;
            }

            try
            {
                // NOTE: we believe we are using UTC timestamps everywhere!!!!!!
                DateTime startTime = DateTime.UtcNow; // let us be explicit about our use of UTC timestamps
				if (mServicePreferences.IsAutoClearHistoryEnabled)
				{
					// The cutoff is measured from UTC now. With 30 days at 12:00 UTC on day 31,
					// events before 12:00 UTC on day 1 are deleted.
					DateTime maxDate = startTime.AddDays(-mServicePreferences.AutoClearHistoryDays);
					Log.Write(String.Format("Starting automated history delete for any events older than this many days: {0}, maxDate = {1}",
											mServicePreferences.AutoClearHistoryDays, maxDate));

					// perform the deletion
					var numDeleted = 0;
					SqlErrorCatcher.SqlToToolControlWrapper(() => {
						using (var connection = DalFactory.GetDbConnection(mDbConnectionString))
						{
							connection.Open();
							EventLogDb updater = new EventLogDb(connection, true);
							// The count arrives through a callback. It stays 0 if the callback is
							// never invoked.
							updater.DeleteByMaxDate(maxDate, nDeleted => numDeleted = nDeleted);
						}
					}, ConditionLocations.SERVICE_CHECK_RETENTION);
					Log.Write(String.Format("Automated history delete Completed: {0} logs deleted", numDeleted));
				}
				else
				{
					Log.Write("Auto clear of eventlog history is not enabled.");
				}
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

			// This is a separate try, so a failure while clearing history does not prevent the
			// archive image cleanup.
			try
			{
				// NOTE: we believe we are using UTC timestamps everywhere!!!!!!
				DateTime startTime = DateTime.UtcNow; // let us be explicit about our use of UTC timestamps
				if (mServicePreferences.IsAutoClearArchiveImagesEnabled)
				{
					DateTime maxDate = startTime.AddDays(-mServicePreferences.AutoClearArchiveImageDays);
					ArchiveImageDataRetention fileManager = new ArchiveImageDataRetention(maxDate);
					var files = fileManager.GetFilesToDelete();
					// The return leaves the method, but the finally block still clears
					// mIsProcessing.
					if (files == null)
					{
						// error: there was a path issue (logged and messaged to the user already)
						return;
					}
					if (files.Count == 0)
					{
						Log.Write("No archive images to delete");
						return;
					}
					Log.Write(String.Format("Starting archive image delete of {0} files older than {1} days: delete date = {2}", files.Count,
											mServicePreferences.AutoClearArchiveImageDays, maxDate.ToShortDateString()));
					// This uses silent callbacks, so undated files are skipped and retries
					// continue on worker threads after this call returns. The completion log can
					// therefore come before the deletion has finished.
					fileManager.DeleteImageFiles();
					Log.Write("Automated file cleanup completed successfully");
				}
				else
				{
					Log.Write("Auto clear of archive images is not enabled.");
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			finally
			{
				lock (mLockObject)
				{
					mIsProcessing = false;
				}
			}
		}


		public void Dispose()
        {
        }
    }
}
