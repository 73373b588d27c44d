/*
 * Implements IServiceUpdateManager directly rather than through the shared base. ManageUpdate
 * hands the whole list of pocket signatures and the device serial number to PocketSignatureFileMgr
 * in one call. It adds nothing to Callbacks, Validate returns an empty list,
 * GeneratesDevicePendingUpdates is false and AlwaysWriteLogs is true.
 */
using Common.EventAggregator;
using Database;
using Database.ChangeLogging;
using System;
using System.Collections.Generic;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class PocketSignatureServiceUpdater : IServiceUpdateManager
    {
        List<WcfPocketSignature> mUpdates;
        string mSerialNumber;
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        public PocketSignatureServiceUpdater(List<WcfPocketSignature> updates, string serialNumber)
        {
            mUpdates = updates;
            mSerialNumber = serialNumber;
        }

        public bool AlwaysWriteLogs => true;

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            var pfm = new PocketSignatureFileMgr(logInfo.DbConnection, true);
            pfm.UpdateForDevice(mUpdates, mSerialNumber);
        }

        public string GetUpdateType() { return "PocketSignatureServiceUpdater"; }
        /// <summary>
        /// Reports only the count; for example, three signatures give "Count = 3". A null list
        /// would throw here.
        /// </summary>
        public string GetUpdateInfo() { return string.Format("Count = {0}", mUpdates.Count); }
        public string GetPreviousInfo() { return string.Empty; }

        public List<ValidationError> Validate(LogInfo logInfo) { return new List<ValidationError>(); }

        /// <summary>
        /// Virtual, so a derived class can change it; this class reports no device pending updates.
        /// </summary>
        public virtual bool GeneratesDevicePendingUpdates => false;
    }
}
