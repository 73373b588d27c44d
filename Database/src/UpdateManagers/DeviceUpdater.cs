using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.Interfaces;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Class to manage Devices
    /// </summary>
    public class DeviceUpdater : IDbUpdateManager
    {        
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ServiceDeviceUpdate;
        
        /// <summary>
        /// Get the list of recorded events.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();
        
        /// <summary>
        /// mPreviousItem is filled by ManageUpdate. LogChanges reads it, so LogChanges must run
        /// after ManageUpdate.
        /// </summary>
        private readonly WcfDeviceUpdate mUpdate;
        private WcfDevice mPreviousItem;
        private readonly bool mIsService;
        private readonly bool mIsAdminClient;

        private readonly string mCurrentDeviceSerialNumber;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="update"></param>
        /// <param name="mySerialNumber"></param>
        /// <param name="isService"></param>
        /// <param name="isAdmin"></param>
        public DeviceUpdater(WcfDeviceUpdate update, string mySerialNumber, IUserDefinedFieldCacheProvider udfCache, bool isService = false, bool isAdmin = false)
        {
            mUpdate = update;
            mIsService = isService;
            mIsAdminClient = isAdmin;
            mCurrentDeviceSerialNumber = mySerialNumber;
            mUdfCache = udfCache;
        }

        ///<summary>
        /// GetUpdateType: return the update class type name
        ///</summary>
        public string GetUpdateType()
        {
            return nameof(DeviceUpdater);
        }

        /// <summary>
        /// Return information about the DeviceUpdate for logging purposes
        /// </summary>
        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? ClassConstants.EmptyItem;
        }

        /// <summary>
        /// Return information about the Device update for logging purposes
        /// </summary>
        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? ClassConstants.EmptyItem;
        }

        /// <summary>
        /// Validate that this Device update fits all data constraints
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfDeviceUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mIsService);
        }

        /// <summary>
        /// Log all pertinent changes from this Device update.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var parentLocationId = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId(mUpdate.Device.InventoryLocationId);
            return DeviceChangeLogger.LogChanges(mUpdate.Device, mPreviousItem, logInfo, parentLocationId);
        }

        /// <summary>
        /// Updates the Devices table and its relationships for the data received
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            var deleteToolEntry = false;

            // A local client that is neither service nor admin treats a device other than itself
            // as a synced copy. Its tool link and its runtime details are cleared, and no tool
            // entry is created for it.
            if (!mIsService && !mIsAdminClient)
            {
                //local client connection
                if (!mUpdate.Device.SerialNumber.Equals(mCurrentDeviceSerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    //sending us a sync, not registering, clear device info and don't add tool entries
                    mUpdate.Device.ToolId = null;
                    mUpdate.Device.SoftwareVersion = "";
                    mUpdate.Device.OsVersion = null;
                    mUpdate.Device.HwInfo = null;
                    mUpdate.Device.LastConnect = null;
                    deleteToolEntry = true;
                }
                else
                {
                    // A device registering itself records the program version currently running,
                    // not the version sent in the update.
                    mUpdate.Device.SoftwareVersion = WcfContainer.CurrentProgVersion;
                }
            }                

            var deviceUpdater = new DeviceDb(logInfo.DbConnection);
            var locationUpdater = new LocationDb(logInfo.DbConnection, mIsService);
            var locationGetter = new WcfLocationGetter(logInfo.DbConnection);
            mPreviousItem = new WcfDeviceGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.Device.SerialNumber);
            // This is null only for a new device. The Deactivated check below depends on a
            // previous device always having a location.
            var previousDeviceLocation = (mPreviousItem == null) ? null :  locationGetter.GetByPrimaryKey(mPreviousItem.InventoryLocationId);
            // The device type and default part number are derived from the serial number, so these
            // drive the location type and the default tool.
            var deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber(mUpdate.Device.SerialNumber);
            if (mPreviousItem == null)
            {
                //we have a new device
                var newLocation = new WcfLocation(deviceInfo.Type)
                {
                    Id = mIsService ? WcfContainer.UndefinedId : mUpdate.Device.InventoryLocationId,
                    Name = mUpdate.Device.SerialNumber,
                    CustomerId = mUpdate.Device.SerialNumber
                };

                //check for already existing location record and skip add if exist
                var currentLocation = locationGetter.GetByPrimaryKey(newLocation.Id);

                // Validation runs only on the service database. Any error throws before anything
                // is written for the new device.
                if (mIsService)
                {
                    //check validation before dealing with location.  Catch temp name for ROI and skip add of temp device location
                    var locationErrors = WcfLocationValidator.Validate(newLocation, currentLocation, logInfo.DbConnection);
                    if (locationErrors.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocation, locationErrors);
                    }
                }

                var locationExist = false;
                if (currentLocation == null)
                {
                    locationExist = false;
                    locationUpdater.Add(newLocation);
                }
                else
                {
                    locationExist = true;
                    //removal of tool_entries table has changed how we get the temp names from the config files.  Must check naming to see
                    //if this is a location record that was entered from the DFU or not
                    if (currentLocation.Name == LocationUpdater.GetTempLocationName(newLocation.Id))
                        locationUpdater.Update(newLocation);
                }
                //add relation to parent
                if (mUpdate.ParentLocationId != null)
                {
                    var locationTreeDb = new LocationTreeDb(logInfo.DbConnection);
                    var relation = new WcfIdRelation { Id1 = mUpdate.ParentLocationId.Value, Id2 = newLocation.Id };
                    if (!locationTreeDb.DoesRelationExist(relation))
                    {
                        // A location can have only one parent. An existing location is moved as a
                        // subtree, which replaces its old parent path, rather than gaining a
                        // second parent relation.
                        if (locationExist)
                        {  
                            //there is only 1 parent in the locations tree DB.  If this location already exists move only the sub tree WhichClears out the old
                            //path and sets the new path for the parent id.  If exist then move subtree, otherwise add.
                            locationTreeDb.MoveSubTree(newLocation.Id, mUpdate.ParentLocationId.Value);                            
                        }
                        else
                            locationTreeDb.Add(relation);
                    }
                }
                else
                {
                    // A new device must have a parent location. This throws after the location may
                    // already have been added, so the caller's transaction handling decides
                    // whether that add remains.
                    throw new ArgumentException("ParentLocationId does not have value for new device");
                }

                //update device
                mUpdate.Device.InventoryLocationId = newLocation.Id;
                if (!deleteToolEntry)
                {
                    // The tool entry is created before the device is added, so the device row is
                    // stored with the new ToolId.
                    AddToolEntryForDeviceUpdate(logInfo.DbConnection, logInfo, newLocation.Id, deviceInfo);
                }
                deviceUpdater.Add(mUpdate.Device);
            }
            else if (previousDeviceLocation.Deactivated)
            {
                //reactivate tool and device
                previousDeviceLocation.Deactivated = false;
                locationUpdater.Update(previousDeviceLocation);

                //reactivate the tool also.
                if (mUpdate.Device.ToolId.HasValue || (!deleteToolEntry && mPreviousItem.ToolId.HasValue))
                {
                    if (mPreviousItem.ToolId.HasValue)
                    {
                        var toolGetter = new WcfToolGetter(logInfo.DbConnection);
                        var toolInfo = toolGetter.GetByPrimaryKey(mPreviousItem.ToolId.Value);
                        // The tool was deactivated before the master tool, so the tool has to be
                        // reactivated here too.
                        toolInfo.Deactivated = false;   // tool was deactived before master tool.
                        new ToolsDb(logInfo.DbConnection, mIsService).Update(toolInfo);
                        // The update's ToolId is replaced with the stored tool's ID, so the device
                        // keeps pointing at its existing tool.
                        mUpdate.Device.ToolId = toolInfo.ID; // always point to current tool
                    }
                    else
                    {
                        Common.Log.Write(Common.Log.Type.Error, "Expected to have a previous tool id and did not, creating it");
                        AddToolEntryForDeviceUpdate(logInfo.DbConnection, logInfo, previousDeviceLocation.Id, deviceInfo);
                    }
                }

                //update device
                deviceUpdater.Update(mUpdate.Device);
            }
            else
            {
                // For an active device, its location and tool link are kept from the stored
                // record. Values sent in the update for these fields are ignored.
                mUpdate.Device.InventoryLocationId = mPreviousItem.InventoryLocationId;
                mUpdate.Device.ToolId = mPreviousItem.ToolId;
                //update device
                deviceUpdater.Update(mUpdate.Device);
            }
        }

        /// <summary>
        /// configure DefaultTool, Tool and MasterTool for a new Device
        /// </summary>
        private void AddToolEntryForDeviceUpdate(DbConnection dbConnection, LogInfo logInfo, int deviceLocationId, DeviceInfo deviceInfo)
        {
            var partNumber = deviceInfo.DefaultPartNumber;
            var defaultToolDb = new DefaultToolDb(dbConnection, mIsService);

            var defaultToolGetter = new WcfDefaultToolGetter(logInfo.DbConnection);
            // use issue behavior device to match what is created inside the deviceToolEntry creation logic
            var defaultTool = defaultToolGetter.GetByPartNumberAndIssueBehavior(partNumber, IssueBehavior.Device);
            if (defaultTool == null)
            {
                if (mUpdate.DefaultTool == null)
                {
                    // Default, master and tool IDs come from the database on the service side. On
                    // a client, the next free local ID is used.
                    mUpdate.DefaultTool = new WcfDefaultTool(mIsService ? WcfContainer.UndefinedId : defaultToolGetter.GetNextAvailableLocalId(), partNumber, deviceInfo.DefaultDescription, WcfContainer.UndefinedId, IssueBehavior.Device);
                }
                var masterToolDb = new MasterToolDb(dbConnection, mIsService, mUdfCache);
                if (mUpdate.MasterTool == null)
                {
                    // MTID is longer setable and is only set during service.
                    mUpdate.MasterTool = new WcfMasterTool
                    {
                        Id = mIsService ? WcfContainer.UndefinedId : new WcfMasterToolGetter(dbConnection, mUdfCache).GetNextAvailableLocalId(),
                        Deactivated = false,
                        Description = mUpdate.DefaultTool.Description,
                        PartNumber = mUpdate.DefaultTool.PartNumber,
                        IssueBehavior = IssueBehavior.Device
                    };
                }
                masterToolDb.Add(mUpdate.MasterTool);

                if (mIsService)
                {
                    RecordedEvents.AddRange(MasterToolChangeLogger.LogChanges(mUpdate.MasterTool, null, logInfo, new WcfUserDefinedFieldGetter(logInfo.DbConnection, null, null).FilterByTargetTable(UserDefinedFieldTargets.MasterTools)));
                }

                // The master tool is added first so that its ID, which may be newly assigned, can
                // be set on the default tool.
                mUpdate.DefaultTool.MasterIdDefault = mUpdate.MasterTool.Id;
                defaultToolDb.Add(mUpdate.DefaultTool);
                defaultTool = mUpdate.DefaultTool;
            }

            // Created here since before MTID loaded it is not known.
            var toolsDb = new ToolsDb(dbConnection, mIsService);
            if (mUpdate.Tool == null)
            {
                // The tool references the master and default IDs after they are added, so it uses
                // the final values and not placeholders.
                mUpdate.Tool = new WcfTool(defaultTool.MasterIdDefault, defaultTool.Id, deviceLocationId, mUpdate.ParentLocationId, null, mIsService ? WcfContainer.UndefinedId : new WcfToolGetter(logInfo.DbConnection).GetNextAvailableLocalId());
            }

            // Add Tool back so it is directly associated with deviceInventoryLocationID
            // Filtering should not depend on this value.
            toolsDb.Add(mUpdate.Tool);

            // ToolId is set last, after toolsDb.Add may have assigned the tool's ID.
            mUpdate.Device.ToolId = mUpdate.Tool.ID;
        }
    }
}
