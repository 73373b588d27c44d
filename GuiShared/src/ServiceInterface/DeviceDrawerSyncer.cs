using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using Common;
using Database;
using Database.Update;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Small class to handle the process of sending an X device's drawer sync data to a service, and updating X device's pallet IDs for each pocket from what the Service sends back. 
    /// </summary>
    public class DeviceDrawerSyncer
    {
        /// <summary>
        /// Sends one drawer's local pockets and pallets to the service, then remaps local
        /// pocket–pallet links from the reply. The first connection is closed before the service
        /// call, so no local connection stays open while waiting on the service.
        /// </summary>
        public void SyncWithService(IDeviceService service, DbConnectionStringBuilder dbConnectionString, int employeeId, int deviceLocationId,
            int drawerNumber, IUserDefinedFieldCacheProvider udfCache)
        {
            Log.Write($"About to sync drawer {drawerNumber} to service");

            //get local pallets and pockets at device location
            WcfDeviceDrawerSyncInfo drawerSyncInfo;
            using (DbConnection sharedConn = DalFactory.GetDbConnection(dbConnectionString))
            {
                sharedConn.Open();
                var deviceToolSyncDb = new DeviceToolSyncDb(sharedConn, employeeId, udfCache);
                drawerSyncInfo = deviceToolSyncDb.GetDrawerSyncInfoForService(drawerNumber, deviceLocationId);
            }

            // PalletInfo may be null, so it is logged as 0. PocketInfo is read directly.
            Log.Write($"Syncing {drawerSyncInfo.PocketInfo.Count} pockets with {drawerSyncInfo.PalletInfo?.Count ?? 0} pallet relationships to service");

            //call device method to update drawer layout, pockets, compartments and pallets -returns list of incoming pockets with pallet info to be mapped to local db
            List<WcfPocketSyncData> pocketsToRemapPallets =
                service.SyncDeviceDrawer(drawerSyncInfo, employeeId);

            Log.Write("Service returned drawer sync data, processing...");

            //finally, remap pallets 
            using (TransactionScope pocketMappingTransaction = new TransactionScope())
            {
                // The connection is opened inside the TransactionScope so it enlists in the
                // ambient transaction. Every remap write commits together or none does.
                using (DbConnection sharedConn = DalFactory.GetDbConnection(dbConnectionString))
                {
                    sharedConn.Open();
                    var deviceToolSyncDb = new DeviceToolSyncDb(sharedConn, employeeId, udfCache);
                    deviceToolSyncDb.RemapDevicePockets(pocketsToRemapPallets);
                }
                // Complete is called only if the remap returns without throwing. An exception
                // leaves the scope uncompleted, and the writes roll back.
                pocketMappingTransaction.Complete();
            }

            Log.Write("Done syncing drawer to service");
        }
    }
}
