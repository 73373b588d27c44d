/*
 * Lists the pocket-signature files a device should receive. It asks the database for the pockets
 * at the device's location and builds one PocketSignature transfer request per pocket. Each
 * request has the pocket ID as TypeIndex and carries the device serial number. Both
 * GetFileTransferRequest overloads produce the same request shape, so a signature item and a bare
 * pocket ID give identical requests.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Linq;

namespace ToolControlService.FileManagement
{
    public class PocketSignatureFileMgr : AbstractFileMgr<WcfPocketSignature>
    {
        private readonly bool mIsServiceDb;

        public PocketSignatureFileMgr(DbConnection dbConnection, bool isServiceDb) : base(dbConnection)
        {
            mIsServiceDb = isServiceDb;
        }
        protected override ConditionLocations ConditionLocation_GetAllForDevice
        {
            get { return ConditionLocations.PocketModel; }
        }

        protected override List<WcfFileTransferRequest> GetListOfFiles(int deviceLocationId, string deviceSerialNumber)
        {
            var pocketsForLocation = new WcfPocketGetter(mDbConnection).FilterByDeviceLocation(deviceLocationId);

            var fileList = pocketsForLocation.Select(p => GetFileTransferRequest(p.ID, deviceSerialNumber)).ToList();

            return fileList;
        }

        /// <summary>
        /// Uses the signature's PocketID, not its own ID, so the result matches requests built from
        /// pocket IDs.
        /// </summary>
        protected override WcfFileTransferRequest GetFileTransferRequest(WcfPocketSignature item, string deviceSerialNumber)
        {
            return GetFileTransferRequest(item.PocketID, deviceSerialNumber);
        }
        protected override WcfFileTransferRequest GetFileTransferRequest(int pocketId, string deviceSerialNumber)
        {
            var fileTransferRequest = new WcfFileTransferRequest
            {
                Type = FileTypes.PocketSignature,
                SerialNumber = deviceSerialNumber,
                TypeIndex = pocketId,
            };
            
            return fileTransferRequest;
        }
    }
}
