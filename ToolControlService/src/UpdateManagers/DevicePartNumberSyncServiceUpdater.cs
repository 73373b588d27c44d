/*
 * Matches part numbers reported by a device against the service's default tools and builds one
 * sync record per reported part. For any part number and issue behavior pair not yet known, it
 * creates a master tool and then a default tool. It does this by running MasterToolServiceUpdater
 * and DefaultToolServiceUpdater in turn with the same logInfo and event aggregator, and collects
 * their callbacks into its own Callbacks. SyncInfo is rebuilt on every ManageUpdate and is null
 * before the first call. Validation runs the default-tool validator on each reported part.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Common;
using Common.EventAggregator;
using Database.Getters;
using Database.UpdateManagers;
using Database.Validators;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.ChangeLogging;

namespace ToolControlService.UpdateManagers
{
    public class DevicePartNumberSyncServiceUpdater : IServiceUpdateManager
    {
        /// <summary>
        /// Update from Device
        /// </summary>
        private readonly List<WcfNewToolMasterInfo> mDevicePartInfo;
        /// <summary>
        /// Used to list the master-tool field ids, and passed to the master getter, the nested
        /// master updater and GetMasterToolUpdate.
        /// </summary>
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();
        public List<WcfDevicePartNumberSyncInfo> SyncInfo { get; private set; }

        //==========================================================================================
        public DevicePartNumberSyncServiceUpdater(List<WcfNewToolMasterInfo> devicePartInfo,
                    IUserDefinedFieldCacheProvider udfCache)
        {
            mDevicePartInfo = devicePartInfo;
            mUdfCache = udfCache;
        }

        //==========================================================================================
        public bool AlwaysWriteLogs => true;
        public bool GeneratesDevicePendingUpdates => true;

        //==========================================================================================
        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            // A new list on each call, so sync records from an earlier call are dropped.
            SyncInfo = new List<WcfDevicePartNumberSyncInfo>();
            DbConnection dbConnection = logInfo.DbConnection;
            var defaultToolGetter = new WcfDefaultToolGetter(dbConnection);
            var masterToolGetter = new WcfMasterToolGetter(dbConnection, mUdfCache);

            // Ids of every user-defined field that targets master tools; each new master update is
            // built with this full set.
            var toolUdfIds = mUdfCache.GetUserDefinedFieldCache(UserDefinedFieldTargets.Master)
                .Select(u => u.ID).ToArray();
            foreach(var devicePart in mDevicePartInfo)
            {
                WcfMasterTool newMaster;
                WcfDefaultTool newDefault;

                // Lookup uses part number and issue behavior together, so a known part number with
                // a different behavior is treated as new.
                var defaultTool = defaultToolGetter.GetByPartNumberAndIssueBehavior(devicePart.PartNumber, devicePart.IssueBehavior);
                if (defaultTool == null)
                {
                    // Add the master for this partnumber
                    newMaster = new WcfMasterTool
                    {
                        Id = -1,
                        Deactivated = false,
                        Description = devicePart.Description,
                        PartNumber = devicePart.PartNumber,
                        IssueBehavior = devicePart.IssueBehavior,
                        IssueUnit = devicePart.UnitsId
                    };
                    // The master is applied before the default tool is built, since the default
                    // tool copies newMaster's Id and IssueBehavior.
                    MasterToolServiceUpdater masterUpdater = new MasterToolServiceUpdater(new List<WcfMasterToolUpdate>
                    {
                        new WcfMasterToolUpdate(newMaster, toolUdfIds)
                    }, mUdfCache);
                    masterUpdater.ManageUpdate(logInfo, eventAggregator);
                    // Callbacks from the nested updaters are appended in the order their updates
                    // ran, master first, then default tool.
                    Callbacks.AddRange(masterUpdater.Callbacks);

                    // Add the default tool for this part number on this device
                    newDefault = new WcfDefaultTool(
                        -1, devicePart.PartNumber,
                        devicePart.Description, newMaster.Id, newMaster.IssueBehavior);
                    DefaultToolServiceUpdater defaultUpdater = new DefaultToolServiceUpdater(new List<WcfDefaultTool>{newDefault});
                    defaultUpdater.ManageUpdate(logInfo, eventAggregator);
                    Callbacks.AddRange(defaultUpdater.Callbacks);
                }
                else
                {
                    // The default already exists, get it's equivalent master.
                    newDefault = defaultTool;

                    // For a known default tool, its master is loaded by MasterIdDefault instead of
                    // creating one.
                    newMaster = masterToolGetter.GetByPrimaryKey(defaultTool.MasterIdDefault);
                }

                // create sync info with an existing master tool.
                WcfDevicePartNumberSyncInfo info = new WcfDevicePartNumberSyncInfo
                {
                    DeviceDefaultTool = devicePart,
                    ServiceDefaultTool = newDefault,
                    MasterToolUpdate = MasterToolUpdater.GetMasterToolUpdate(newMaster.Id, dbConnection, mUdfCache, false )
                };
                // Each reported part yields one record. It pairs the device's part with the
                // service default tool and with the master tool update read back from the database
                // by newMaster.Id.
                SyncInfo.Add(info);
            }

            StringBuilder logInfo2 = new StringBuilder();
            foreach(var sync in SyncInfo)
            {
                logInfo2.AppendLine(sync.LogInfo());
            }
            // All sync records go into a single log entry, one line per record.
            Log.Write(logInfo2);
        }

        //==========================================================================================
        public string GetUpdateType() => "DevicePartNumberSyncServiceUpdater";
        /// <summary>
        /// No update info is given here; the sync records are logged by ManageUpdate instead.
        /// </summary>
        public string GetUpdateInfo() => string.Empty;
        public string GetPreviousInfo() => string.Empty;

        //==========================================================================================
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            List<ValidationError> validationErrors = new List<ValidationError>( );
            foreach(var partDetail in mDevicePartInfo)
            {
                // Errors from all parts are gathered, so validation does not stop at the first
                // failing part.
                validationErrors.AddRange(WcfDefaultToolValidator.Validate(partDetail, logInfo.DbConnection, true));
            }
            return validationErrors;
        }
    }
}
