/*
 * Saves region-of-interest data from a device drawer sync, one pocket entry at a time. An entry is
 * skipped unless it carries both a pocket and an ROI and the pocket exists in the database. Each
 * kept ROI is then saved through its own RoiUpdater for the device location. No callbacks or
 * validation errors are produced. When an ROI write throws, its details are kept for
 * GetPreviousInfo before the exception propagates.
 */
using System;
using System.Collections.Generic;
using Database;
using Database.ChangeLogging;
using Database.Getters;
using Database.UpdateManagers;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class RoiServiceUpdater : IServiceUpdateManager
    {
        /// <summary>
        /// Nothing in this class adds to the list, so it stays empty.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        private WcfDeviceDrawerSyncInfo mUpdate;
        private readonly int mDeviceLocationId;

        private string mErrorMessage = String.Empty;

        public RoiServiceUpdater
        (
              WcfDeviceDrawerSyncInfo update
            , int deviceLocationId
        )
        {
            mUpdate = update;
            mDeviceLocationId = deviceLocationId;
        }

        public bool AlwaysWriteLogs { get { return false; } }
        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            var pocketGetter = new WcfPocketGetter(logInfo.DbConnection, null, null);

            RoiUpdater roiUpdater = null;

            foreach (var pocketSyncData in mUpdate.PocketInfo)
            {
                if(pocketSyncData.Pocket == null || pocketSyncData.Roi == null)
                {
                    continue;
                }

                var pocket = pocketGetter.GetByPrimaryKey(pocketSyncData.Pocket.ID);

                if(pocket == null)
                {
                    continue;
                }

                var roi = pocketSyncData.Roi;

                // The incoming ROI id is overwritten with the stored pocket's ROI id, so the write
                // targets the ROI already linked to that pocket whatever id the sync sent.
                roi.ID = pocket.ROIID;

                try
                {
                    roiUpdater = new RoiUpdater(roi, true, mDeviceLocationId);
                    roiUpdater.ManageUpdate(logInfo);
                }
                catch(Exception)
                {
                    // The failure text pairs the updater's previous info with the ROI's own log
                    // text, one per line. The exception is rethrown unchanged, so later pockets
                    // are not processed.
                    if(roiUpdater != null)
                    {
                        mErrorMessage = roiUpdater.GetPreviousInfo() + "\n" + roi.LogInfo();
                    }

                    throw;
                }
            }
        }

        public string GetUpdateType()
        {
            return "RoiServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate.LogInfo();
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        /// <summary>
        /// No checks are done here; an empty list is returned every time.
        /// </summary>
        public List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            return new List<ToolControlSystem.ValidationError>();
        }

        public virtual bool GeneratesDevicePendingUpdates { get { return false; } }
    }
}
