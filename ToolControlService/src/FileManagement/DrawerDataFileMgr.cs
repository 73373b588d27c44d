using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlService.FileManagement
{
    /// <summary>
    /// Class for loading and saving drawer data files.
    /// </summary>
    public class DrawerDataFileMgr : AbstractFileMgr<WcfDrawerData>
    {
        public DrawerDataFileMgr(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        protected override ConditionLocations ConditionLocation_GetAllForDevice
        {
            get { return ConditionLocations.DRAWER_LIST_GET_DRAWERLISTS; }
        }

        /// <summary>
        /// gets a list of FileProcessInfo objects that we need to go through to get and/or create the needed file structures
        /// </summary>
        /// <returns>the list of process info objects</returns>
        protected override List<WcfFileTransferRequest> GetListOfFiles(int _, string deviceSerialNumber)
        {
            // This covers drawer numbers 1 to 14 inclusive. Drawer files outside that range are
            // never loaded, although UpdateForDevice can write them.
            return Enumerable.Range(1, 14)
                             .Select(drawerNum => new WcfFileTransferRequest {
                                 Type = FileTypes.DEVICE_DRAWER_CONTENTS,
                                 SerialNumber = deviceSerialNumber,
                                 TypeIndex = drawerNum
                             }).ToList();
        }

        /// <summary>
        /// gets the FileTransferRequest object for the specified item
        /// </summary>
        /// <param name="item">the item (it's id will be used to create the FileTransferRequest)</param>
        /// <returns>the FileTransferRequest object</returns>
        protected override WcfFileTransferRequest GetFileTransferRequest(WcfDrawerData item, string deviceSerialNumber)
        {
            // The file is chosen by DrawerNumber, so two items with the same drawer number
            // overwrite each other.
            return GetFileTransferRequest(item.DrawerNumber, deviceSerialNumber);
        }

        /// <summary>
        /// gets the FileTransferRequest object for the specified id
        /// </summary>
        /// <param name="drawerNum">the specified id (it will be used to create the FileTransferRequest)</param>
        /// <returns>the FileTransferRequest object</returns>
        protected override WcfFileTransferRequest GetFileTransferRequest(int drawerNum, string deviceSerialNumber)
        {
            return new WcfFileTransferRequest
            {
                Type = FileTypes.DEVICE_DRAWER_CONTENTS,
                SerialNumber = deviceSerialNumber,
                TypeIndex = drawerNum
            };
        }
    }
}
