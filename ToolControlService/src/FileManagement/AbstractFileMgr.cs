using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

using Common;

using Database.Getters;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

using Newtonsoft.Json;

namespace ToolControlService.FileManagement
{
    /// <summary>
    /// Class for loading and saving archive files.  This class has common functions that are used in derived classes.
    /// </summary>
    /// <typeparam name="T">the type to be processed</typeparam>
    public abstract class AbstractFileMgr<T>
    {
        /// <summary>
        /// Shared by every call on this manager and never opened, closed or disposed here, so
        /// whoever passes it in owns its lifetime.
        /// </summary>
        protected DbConnection mDbConnection;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="dbConnection">a database connection used to get any info needed in the functions below</param>
        protected AbstractFileMgr(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Get all items of this type for a specific device
        /// </summary>
        /// <param name="deviceLocationId">the device id</param>
        /// <returns>a list containing all the items for the device</returns>
        public virtual List<T> GetAllForDevice(int deviceLocationId)
        {
            List<T> loadedItems = new List<T>();

            WcfDeviceGetter deviceGetter = new WcfDeviceGetter(mDbConnection);
            // Looks up the device's serial number, because the files are located by serial number
            // and not by location id.
            WcfDevice deviceInventoryLocation = deviceGetter.GetByInventoryLocationId(deviceLocationId);
            var fileProcessInfo = GetListOfFiles(deviceLocationId, deviceInventoryLocation.SerialNumber);
            foreach (WcfFileTransferRequest ftRequest in fileProcessInfo)
            {
                try
                {
                    // Each file is one JSON document for a whole T. A missing file is logged and
                    // skipped, so the result can hold fewer items than requests.
                    loadedItems.Add(JsonConvert.DeserializeObject<T>(File.ReadAllText(new FileTypesLocator(ftRequest).FullPath)));
                }
                catch (DirectoryNotFoundException dirNF)
                {
                    Log.Write(dirNF);
                    // A missing directory means no file for this device can exist, so the loop
                    // stops and returns whatever was loaded so far, often an empty list.
                    break;
                }
                catch (FileNotFoundException fNF)
                {
                    Log.Write(Log.Type.ERROR, String.Format("{0}: {1}", ftRequest.LogInfo(), fNF));
                }
                catch(Exception ex)
                {
                    Log.Write(Log.Type.ERROR, String.Format("{0}: {1}", ftRequest.LogInfo(), ex));
                    // Any other failure, such as bad JSON or a read error, discards the items
                    // already loaded and is reported with the derived class's condition location.
                    throw new ToolControlException(
                        new ConditionInfo(ConditionCodes.ERROR, ConditionLocation_GetAllForDevice, null)
                    );
                }
            }

            return loadedItems;
        }

        /// <summary>
        /// Update a list of items of this type in the daily archive
        /// </summary>
        /// <param name="items">the items to be updated</param>
        /// <param name="deviceSerialNumber">the serial number of the device</param>
        public void UpdateForDevice(List<T> items, string deviceSerialNumber)
        {
            // Each item goes to its own file in list order, and the first exception stops the
            // rest. Items written before that stay on disk.
            items.ForEach(item =>
            {
                this.UpdateForDevice(item, deviceSerialNumber);
            });
        }

        /// <summary>
        /// Update an item of this type in the daily archive
        /// </summary>
        /// <param name="item">the item to be updated</param>
        /// <param name="deviceSerialNumber">the serial number of the device</param>
        public void UpdateForDevice(T item, string deviceSerialNumber)
        {
            WcfFileTransferRequest ftRequest = GetFileTransferRequest(item, deviceSerialNumber);
            FileTypesLocator ftLocator = new FileTypesLocator(ftRequest);
            Log.Write("Saving item to " + ftLocator.FullPath + ": " + ftRequest.LogInfo());
            // The directory has to exist before WriteAllText, which does not create folders. Any
            // existing file is overwritten as a whole.
            ftLocator.CreateDirectoryIfDoesNotExist();
            File.WriteAllText(ftLocator.FullPath, JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Delete this item
        /// </summary>
        /// <param name="id">the id of the item to delete</param>
        /// <param name="deviceSerialNumber">the serial number of the device</param>
        public void DeleteForDevice(int id, string deviceSerialNumber)
        {
            WcfFileTransferRequest ftRequest = GetFileTransferRequest(id, deviceSerialNumber);
            FileTypesLocator ftLocator = new FileTypesLocator(ftRequest);
            Log.Write("Deleting item at " + ftLocator.FullPath + ": " + ftRequest.LogInfo());
            try
            {
                // File.Delete does nothing when the file is already gone, so deleting the same id
                // twice is harmless. Only a missing directory needs catching.
                File.Delete(ftLocator.FullPath);
            }
            catch (DirectoryNotFoundException)
            {
                Log.Write("Directory not found: " + ftLocator.FullPath);
            }
        }

        /// <summary>
        /// gets a list of FileProcessInfo objects that we need to go through to get and/or create the needed file structures
        /// </summary>
        /// <returns>the list of process info objects</returns>
        protected abstract List<WcfFileTransferRequest> GetListOfFiles(int deviceLocationId, string deviceSerialNumber);

        /// <summary>
        /// Gets the Condition location for GetAllForDevice
        /// </summary>
        protected abstract ConditionLocations ConditionLocation_GetAllForDevice { get; }

        /// <summary>
        /// gets the FileTransferRequest object for the specified item
        /// </summary>
        /// <param name="item">the item (it's id will be used to create the FileTransferRequest)</param>
        /// <returns>the FileTransferRequest object</returns>
        protected abstract WcfFileTransferRequest GetFileTransferRequest(T item, string deviceSerialNumber);

        /// <summary>
        /// gets the FileTransferRequest object for the specified id
        /// </summary>
        /// <param name="id">the specified id (it will be used to create the FileTransferRequest)</param>
        /// <returns>the FileTransferRequest object</returns>
        protected abstract WcfFileTransferRequest GetFileTransferRequest(int id, string deviceSerialNumber);
    }
}
