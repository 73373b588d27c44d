/*
 * Applies one local file server change and records what is needed to log it. ManageUpdate must run
 * first: it loads the stored server into mPreviousItem, and GetPreviousInfo and LogChanges read
 * that afterwards. Whether the record exists and whether Delete is set decide between add, update,
 * delete or doing nothing. The service database gets its LocalFileServerDb built from the whole
 * LogInfo, while other databases get one built from the bare connection.
 */
using System;
using System.Collections.Generic;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Adds, changes or deletes a local file server. A deleted server is first taken out of every
    /// location configuration that uses it; on the service those changes are logged.
    /// </summary>
    public class LocalFileServerUpdater : IDbUpdateManager
    {
        private readonly WcfLocalFileServer mUpdate;
        private readonly bool mIsServiceDb;
        /// <summary>
        /// Null until ManageUpdate runs, and still null after it when the id was not stored, so an
        /// add is logged against no previous item.
        /// </summary>
        private WcfLocalFileServer mPreviousItem;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.LocalFileServerUpdate;
        /// <summary>
        /// Filled only when an existing server is deleted, with the events returned by removing it
        /// from the configurations.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public LocalFileServerUpdater(WcfLocalFileServer update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType()
        {
            return "LocalFileServerUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return LocalFileServerChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        /// <summary>
        /// A delete needs no checks.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return mUpdate.Delete ? new List<ValidationError>() : WcfLocalFileServerValidator.Validate(mUpdate, logInfo.DbConnection, mIsServiceDb);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            // Elsewhere the Db object gets only the connection, with false as its second argument.
            var serverDb = mIsServiceDb ? new LocalFileServerDb(logInfo) : new LocalFileServerDb(logInfo.DbConnection, false);
            mPreviousItem = new WcfLocalFileServerGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.Id);
            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                {
                    // Deleting an unknown id throws on the service; on other databases it does
                    // nothing.
                    if (mIsServiceDb)
                        throw new ArgumentException($"Cannot delete non-existing local file server id {mUpdate.Id}");
                }
                else
                {
                    serverDb.Add(mUpdate);
                }
            }
            else if (mUpdate.Delete)
            {
                // Runs before the row is deleted, so no configuration still refers to the id once
                // the server is gone.
                RecordedEvents.AddRange(serverDb.SwapLocalFileServersAllConfigurations(mUpdate.Id, null));
                serverDb.Delete(mUpdate);
            }
            else
            {
                serverDb.Update(mUpdate);
            }
        }
    }
}
