using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlService.FileManagement
{
    /// <summary>
    /// Class for loading and saving device parameter files.
    /// </summary>
    public class DeviceParametersFileMgr : AbstractFileMgr<List<WcfParameter>>
    {
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="dbConnection">a database connection used to get any info needed in the functions below</param>
		public DeviceParametersFileMgr(DbConnection dbConnection)
			: base(dbConnection)
        {
        }

        /// <summary>
        /// Gets a list containing all the items of this type for a device
        /// </summary>
        /// <param name="deviceLocationId">the device id</param>
        /// <returns>a list containing all the items for the device</returns>
        public new List<WcfParameter> GetAllForDevice(int deviceLocationId)
        {
            // A parameter list is stored as one file per device, so the base class's list holds at
            // most one element. A missing file becomes an empty list, never null.
            return base.GetAllForDevice(deviceLocationId).FirstOrDefault() ?? new List<WcfParameter>();
        }

        /// <summary>
        /// implementation of abstract function in base class (see base class for details)
        /// </summary>
        protected override List<WcfFileTransferRequest> GetListOfFiles(int _, string deviceSerialNumber)
        {
            // There is exactly one request, with the index ignored, because a device has a single
            // parameters file.
            return new List<WcfFileTransferRequest>
            {
                GetFileTransferRequest(-1, deviceSerialNumber)
            };
        }

        /// <summary>
        /// Gets the Condition location for GetAllForDevice
        /// </summary>
        protected override ConditionLocations ConditionLocation_GetAllForDevice
        {
            get { return ConditionLocations.PARAMETER_LIST_GET_PARAMETERLISTS; }
        }

        /// <summary>
        /// implementation of abstract function in base class (see base class for details); item parameter is ignored since there is no index
        /// </summary>
        protected override WcfFileTransferRequest GetFileTransferRequest(List<WcfParameter> item, string deviceSerialNumber)
        {
            // Every parameter list for a serial number maps to the same file, so a save replaces
            // the whole set.
            return GetFileTransferRequest(-1, deviceSerialNumber);
        }

        /// <summary>
        /// implementation of abstract function in base class (see base class for details); id parameter is ignored: the device does not need an index
        /// </summary>
        protected override WcfFileTransferRequest GetFileTransferRequest(int _, string deviceSerialNumber)
        {
            // TypeIndex is left unset, which gives the one path per device shared by loading,
            // saving and deleting.
            return new WcfFileTransferRequest()
            {
                Type = FileTypes.DEVICE_PARAMETERS,
                SerialNumber = deviceSerialNumber
            };
        }
    }
}
