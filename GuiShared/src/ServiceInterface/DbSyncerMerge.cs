using System.Collections.Generic;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlSystem.LocalizedEnums;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Merges another location's records into this device's database when the device joins that
    /// location. Many steps are left empty on purpose, so only devices, employees and locations are
    /// written.
    /// </summary>
    public class DbSyncerMerge : AbstractDeviceDbSyncer
    {
        /// <summary>
        /// Id of the employee doing the join. That record is kept out of the merge.
        /// </summary>
        protected readonly int mJoiningEmployeeId;
        public DbSyncerMerge(int joiningEmployeeId, int joiningLocationId, IDisplayManagerBase info) 
            : base(joiningLocationId, info)
        {
            mJoiningEmployeeId = joiningEmployeeId;
        }

        /// <summary>
        /// Batteries are not merged. This override stays empty so the base step writes nothing.
        /// </summary>
        protected override void BatteriesSync() { }

        protected override void DevicesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Devices);
            mLog.Append("DevicesSync ");
            var devicesToMerge = DeserializeStreamRequest<List<WcfDevice>>(DbStreamDataTypes.GetAllDeviceListFull);
            // Rows at the joining location are dropped, so a duplicate of a device this database
            // already holds is never written over it.
            devicesToMerge.RemoveAll(d => d.InventoryLocationId == mJoiningLocationId); //just in case OK to remove our devices
            // Tool item masters are not merged (ToolsSync is empty), so a kept ToolId would point
            // at a tool that does not exist in this database.
            devicesToMerge.ForEach(d => d.ToolId = null);//can't connect because tool itemmasters are not yet merged
            WriteItemsToDbBulk(devicesToMerge, new DeviceDb(mDbConnection));
        }

        //***********************************************
        // Merge Employees
        //***********************************************
        protected override void EmployeesSync()
        {
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_EmployeesTab);
            mLog.Append("EmployeesSync ");
            var employeesToMerge = DeserializeStreamRequest<List<WcfEmployee>>(DbStreamDataTypes.GetAllEmployeesList);

            //don't re-import our own employee record - IMPORTANT!
            //that will disconnect connection to HOME DB
            employeesToMerge.RemoveAll(e => e.Id == mJoiningEmployeeId);
            // The joining employee's record is removed first. Re-importing it would break the link
            // back to the home database.
            WriteItemsToDbBulk(employeesToMerge, new EmployeeDb(mDbConnection, mUseServiceDb));
        }

        /////***********************************
        //// So many things are associated is the IssueToolEvent table.
        /////**********************************
        protected override void IssuedToolsSync() { }

        protected override void LocationsSync()
        {
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_LocationsTab);
            mLog.Append("LocationsSync ");
            // The location list is keyed by the joining location, unlike the device list above,
            // which is fetched with no key.
            var locationsToMerge = DeserializeStreamRequest<List<WcfLocation>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllLocationsListFull,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(locationsToMerge, new LocationDb(mDbConnection, mUseServiceDb));
        }

        /////********************************************
        //// Again - so many things are associated
        //// with the IssueToolEvent table.   Not going to
        //// to sync it.
        /////********************************************
        protected override void PalletsSync() { }

        ///******************************************
        //// Nothing associated with Pockets
        //// in the IssueToolEvent table. 
        //// Do Nothing...
        ///******************************************
        protected override void PocketsSync() {}

        //************************************
        // Same Here....
        //************************************
        protected override void CompartmentsSync()
        {
        }

        //************************************
        // Do nothing none has anything to do 
        // with the IssuedToolEvent table.
        //************************************
        protected override void ToolMaintenancesSync()
        {

        }



        //***********************************
        // Do nothing, none has anything to 
        // do with the IssuedToolEvent Table.
        //***********************************
        protected override void ToolParentChildsSync()
        {
        }

        /// <summary>
        /// Tools are not merged. This is why DevicesSync clears every ToolId.
        /// </summary>
        protected override void ToolsSync()
        {
        }

        /// <summary>
        /// Tool status is not merged either. With no tools there is nothing for status rows to
        /// point at.
        /// </summary>
        protected override void ToolStatusSync()
        {
        }
    }
}
