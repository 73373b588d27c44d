/*
 * Applies a list of tool updates in two stages. First, a MasterToolReactivateServiceUpdater
 * processes the whole list; its callbacks are collected and its pending-update flag is carried
 * over. Second, each update is written by its own ToolUpdater and followed by a
 * ToolUpdateCallback. A failure in either stage records context in mErrorMessage and rethrows, so
 * later updates are not applied. Validation is delegated to WcfToolUpdateValidator with the source
 * location id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Database.ChangeLogging;
using Database.UpdateManagers;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlService.UpdateManagers
{
    public class ToolServiceUpdater : IServiceUpdateManager
    {
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        private List<WcfToolUpdate> mUpdateList;
        private int mUpdateSourceLocationId;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// This flag is set only inside ManageUpdate and only from the reactivation stage, so
        /// GeneratesDevicePendingUpdates reads false before the update runs.
        /// </summary>
        private bool mHasPendingUpdates;

        private string mErrorMessage = String.Empty;

        public ToolServiceUpdater
        (
              List<WcfToolUpdate> updateList
            , int updateSourceLocationId
            , IUserDefinedFieldCacheProvider udfCache
        )
        {
            mUpdateList = updateList;
            mUpdateSourceLocationId = updateSourceLocationId;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs { get => true; }
        public virtual bool GeneratesDevicePendingUpdates { get => mHasPendingUpdates; }

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            MasterToolReactivateServiceUpdater reactivateUpdater = null;

            try
            {
                // The reactivation stage gets the full list and runs before any individual tool is
                // written.
                reactivateUpdater = new MasterToolReactivateServiceUpdater(mUpdateList, mUdfCache);
                reactivateUpdater.ManageUpdate(logInfo, eventAggregator);
                if(reactivateUpdater.GeneratesDevicePendingUpdates)
                {
                    mHasPendingUpdates = true;
                }
                Callbacks.AddRange(reactivateUpdater.Callbacks);
            }
            catch(Exception)
            {
                if(reactivateUpdater != null)
                {
                    // The message lists the reactivation updater's name, its previous info and its
                    // update info, one per line. If the constructor threw, only a fixed
                    // constructor-failure line is kept.
                    mErrorMessage = $"{nameof(MasterToolReactivateServiceUpdater)}\n" + reactivateUpdater.GetPreviousInfo() + "\n" + reactivateUpdater.GetUpdateInfo();
                }
                else
                {
                    mErrorMessage = $"{nameof(MasterToolReactivateServiceUpdater)} constructor failed";
                }
                throw;
            }

            foreach (var toolUpdate in mUpdateList)
            {
                ToolUpdater toolUpdater = null;

                try
                {
                    toolUpdater = new ToolUpdater(toolUpdate, mUdfCache, true, true);
                    toolUpdater.ManageUpdate(logInfo);

                    Callbacks.Add(new ToolUpdateCallback(toolUpdate));
                }
                catch(Exception)
                {
                    // The updater is null when its constructor threw; then mErrorMessage keeps
                    // whatever the earlier stages left.
                    if(toolUpdater != null)
                    {
                        mErrorMessage = toolUpdater.GetPreviousInfo() + "\n" + toolUpdate.LogInfo();
                    }

                    throw;
                }
            }
        }

        public string GetUpdateType()
        {
            return "ToolServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            var sb = new StringBuilder();
            // Each update's log text is appended with no separator between entries.
            foreach (var i in mUpdateList)
            {
                sb.Append(i.LogInfo());
            }

            return sb.ToString();
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        public List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            // The whole list is validated against the database, the user-defined field cache and
            // the location the updates came from.
            return Database.Validators.WcfToolUpdateValidator.Validate(mUpdateList, logInfo.DbConnection, true, mUdfCache, mUpdateSourceLocationId);
        }
    }
}
