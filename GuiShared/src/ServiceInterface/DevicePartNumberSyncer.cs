/*
 * Sends this device's default part numbers to the service in batches of 100 and applies the
 * service's remapping to the local database after each batch. The local list is read once on its
 * own connection, which is closed before any service call. Each batch's reply is written in its
 * own transaction, so earlier batches stay committed if a later one fails. The method returns the
 * distinct master tool ids named in all replies.
 */
using Database.Getters;
using Database.Update;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Common;

namespace GuiShared.ServiceInterface
{
    public class DevicePartNumberSyncer
    {
        public List<int> SyncWithService(IDeviceService service, System.Data.Common.DbConnectionStringBuilder dbConnectionString, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            Log.Write("About to sync part numbers to service");
            List<WcfNewToolMasterInfo> localDefaults;
            using (var connection = Database.DalFactory.GetDbConnection(dbConnectionString))
            {
                connection.Open();
                localDefaults = new WcfNewToolMasterInfoGetter(connection, null, null).FilterByLocalIdAndLocalMasterIdDefault();
                // Master tools that no default references but that are assigned to tools are added
                // as extra entries, each built with -1 as the first constructor argument.
                localDefaults.AddRange(new WcfMasterToolGetter(connection, udfCache, null, null).FilterByLocalIdsNotReferencedByDefaultAndAssignedToTools().Select(mr => new WcfNewToolMasterInfo(-1, mr.PartNumber, mr.Description, mr.Id,mr.IssueBehavior, mr.IssueUnit)));
            }

            var localDefaultsCnt = localDefaults.Count;

            Log.Write(string.Format("Syncing {0} default part numbers to service in batches of {1}", localDefaultsCnt, 100));
            var idsOfMasterToolsReferenced = new List<int>();

            // Example: 250 entries give three calls with Skip 0, 100 and 200, sending 100, 100 and
            // 50 entries; an empty list makes no calls and returns an empty list.
            for (int i = 0; i < localDefaultsCnt; i += 100)
            {
                var syncInfo = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => service.SyncDevicePartNumbers(localDefaults.Skip(i).Take(100).ToList()));

                // The connection is opened inside the scope so the remap can enlist in the ambient
                // transaction; if RemapDevicePartNumbers throws, Complete is skipped and that
                // batch's changes roll back.
                using (var transactionScope = new System.Transactions.TransactionScope())
                {
                    using (var connection = Database.DalFactory.GetDbConnection(dbConnectionString))
                    {
                        connection.Open();
                        new DevicePartNumberSyncDb(connection, deviceLocationId, udfCache).RemapDevicePartNumbers(syncInfo);
                    }

                    transactionScope.Complete();
                }

                // Both the default's master id and the updated master tool id are collected;
                // Distinct at the end removes repeats across entries and batches.
                idsOfMasterToolsReferenced.AddRange(syncInfo.Select(r => r.DeviceDefaultTool.MasterIdDefault));
                idsOfMasterToolsReferenced.AddRange(syncInfo.Select(r => r.MasterToolUpdate.Id));
            }

            Log.Write("Done syncing part numbers to service");

            return idsOfMasterToolsReferenced.Distinct().ToList();
        }
    }
}
