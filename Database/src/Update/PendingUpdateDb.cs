using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The PendingUpdates queue: changes waiting to be sent to a device (on the service) or to the
    /// service (on a device). Rows are read back in the order they were queued, lowest ID first.
    /// </summary>
    public class PendingUpdateDb : IDbUpdater<WcfPendingUpdate>
    {
        private const string SelectColumns = "ID, UpdateType, UpdateId, SecondaryId, ToolId, LocationId, TimeUpdated";
        private const string OrderByPriority = " ORDER BY ID";
        private readonly DbConnection mDbConnection;

        public PendingUpdateDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        private static WcfPendingUpdate Extract(DbDataReader reader)
        {
            return new WcfPendingUpdate
            {
                ID = Convert.ToInt32(reader["ID"]),
                UpdateType = (PendingUpdateTypes)Convert.ToInt32(reader["UpdateType"]),
                UpdateId = Convert.ToInt32(reader["UpdateId"]),
                SecondaryId = Convert.ToInt32(reader["SecondaryId"]),
                ToolId = Convert.ToInt32(reader["ToolId"]),
                LocationId = Convert.ToInt32(reader["LocationId"]),
                TimeUpdated = Convert.ToDateTime(reader["TimeUpdated"])
            };
        }

        private List<WcfPendingUpdate> Get(string where, string limit, params DbParameter[] parameters)
        {
            var body = $"{SelectColumns} FROM PendingUpdates {where}{OrderByPriority}";
            var sql = limit == null ? "SELECT " + body : DalFactory.SelectTop(body, limit);
            return Read(mDbConnection, sql, Extract, parameters);
        }

        /// <summary>
        /// Queues the update as a new row; its new ID is written back to it.
        /// </summary>
        public void Add(WcfPendingUpdate update)
        {
            update.ID = Insert(mDbConnection, "PendingUpdates", true, "ID", 0,
                ("UpdateType", SqlDbType.Int, (int)update.UpdateType),
                ("UpdateId", SqlDbType.Int, update.UpdateId),
                ("SecondaryId", SqlDbType.Int, update.SecondaryId),
                ("ToolId", SqlDbType.Int, update.ToolId),
                ("LocationId", SqlDbType.Int, update.LocationId),
                ("TimeUpdated", SqlDbType.DateTime, update.TimeUpdated));
        }

        /// <summary>
        /// Queues many updates at once into the named table; the rows get new IDs in list order.
        /// </summary>
        public void Add(List<WcfPendingUpdate> updates, string tableName)
        {
            BulkInsert(mDbConnection, tableName, updates,
                new[] { ("UpdateType", typeof(int)), ("UpdateId", typeof(int)), ("SecondaryId", typeof(int)), ("ToolId", typeof(int)), ("LocationId", typeof(int)), ("TimeUpdated", typeof(DateTime)) },
                u => new object[] { (int)u.UpdateType, u.UpdateId, u.SecondaryId, u.ToolId, u.LocationId, u.TimeUpdated });
        }

        /// <summary>
        /// Queues the update unless the same update (type, ids, tool and location) is already
        /// waiting; then only that row's time is renewed, so the target gets it once.
        /// </summary>
        public void UpdateForDevice(WcfPendingUpdate update)
        {
            var updated = Execute(mDbConnection, @"UPDATE PendingUpdates SET TimeUpdated = @timeUpdated
WHERE UpdateType = @updateType AND UpdateId = @updateId AND SecondaryId = @secondaryId AND ToolId = @toolId AND LocationId = @locationId",
                Param("@timeUpdated", SqlDbType.DateTime, update.TimeUpdated),
                Param("@updateType", SqlDbType.Int, (int)update.UpdateType),
                Param("@updateId", SqlDbType.Int, update.UpdateId),
                Param("@secondaryId", SqlDbType.Int, update.SecondaryId),
                Param("@toolId", SqlDbType.Int, update.ToolId),
                Param("@locationId", SqlDbType.Int, update.LocationId));
            if (updated == 0)
                Add(update);
        }

        public void UpdateForDevice(List<WcfPendingUpdate> updates, DateTime timeUpdated)
        {
            foreach (var update in updates)
            {
                update.TimeUpdated = timeUpdated;
                UpdateForDevice(update);
            }
        }

        /// <summary>
        /// Queues one copy of the update for each device whose location is active.
        /// </summary>
        public void UpdateForActiveDevices(WcfPendingUpdate update)
        {
            var deviceLocationIds = ReadInts(mDbConnection, @"SELECT DISTINCT d.InventoryLocationID FROM Devices d
INNER JOIN Locations l ON l.ID = d.InventoryLocationID WHERE l.Deactivated = 0");
            foreach (var locationId in deviceLocationIds)
            {
                UpdateForDevice(new WcfPendingUpdate(update.UpdateType, update.ToolId, locationId, update.TimeUpdated, update.UpdateId, update.SecondaryId));
            }
        }

        /// <summary>
        /// False when the update was no longer queued.
        /// </summary>
        public bool Delete(WcfPendingUpdate update)
        {
            return DbCommandHelper.Delete(mDbConnection, "PendingUpdates", "ID", update.ID) > 0;
        }

        public void DeleteAllForToolId(int toolId)
        {
            DbCommandHelper.Delete(mDbConnection, "PendingUpdates", "ToolId", toolId);
        }

        public void DeleteAllForTargetDeviceLocationId(int locationId)
        {
            DbCommandHelper.Delete(mDbConnection, "PendingUpdates", "LocationId", locationId);
        }

        /// <summary>
        /// Drops the tool's queued updates but keeps the remote status set and clear requests.
        /// </summary>
        public void DeleteAllExceptRemoteStatusChangesForToolId(int toolId)
        {
            Execute(mDbConnection, "DELETE FROM PendingUpdates WHERE ToolId = @toolId AND UpdateType NOT IN (@statusSet, @statusClear)",
                Param("@toolId", SqlDbType.Int, toolId),
                Param("@statusSet", SqlDbType.Int, (int)PendingUpdateTypes.ToolStatusSetRemote),
                Param("@statusClear", SqlDbType.Int, (int)PendingUpdateTypes.ToolStatusClearRemote));
        }

        public List<WcfPendingUpdate> GetListOfAll()
        {
            return Get(string.Empty, null);
        }

        public List<WcfPendingUpdate> GetAllUpdatesForToolID(int toolId)
        {
            return Get("WHERE ToolId = @toolId", null, Param("@toolId", SqlDbType.Int, toolId));
        }

        public WcfPendingUpdate GetTopPriority()
        {
            return Get(string.Empty, "1").FirstOrDefault();
        }

        public WcfPendingUpdate GetTopPriorityByLocationId(int locationId)
        {
            return GetTopPriorityByLocationIdBatched(locationId, 1).FirstOrDefault();
        }

        public List<WcfPendingUpdate> GetTopPriorityByLocationIdBatched(int locationId, int batchSize)
        {
            return Get("WHERE LocationId = @locationId", "@limit",
                Param("@locationId", SqlDbType.Int, locationId), Param("@limit", SqlDbType.Int, batchSize));
        }

        public List<WcfPendingUpdate> GetByTypeForLocationWithLimit(PendingUpdateTypes updateType, int locationId, int limit)
        {
            return Get("WHERE UpdateType = @updateType AND LocationId = @locationId", "@limit",
                Param("@updateType", SqlDbType.Int, (int)updateType),
                Param("@locationId", SqlDbType.Int, locationId),
                Param("@limit", SqlDbType.Int, limit));
        }

        /// <summary>
        /// The first queued remote request (issued-tool or status change asked for from another
        /// device) for the location.
        /// </summary>
        public WcfPendingUpdate GetTopPriorityRemoteTypeByLocationId(int locationId)
        {
            var remoteTypes = Enum.GetValues(typeof(PendingUpdateTypes)).Cast<PendingUpdateTypes>()
                .Where(t => t.IsRemoteRequestType()).Select(t => (int)t).Distinct();
            return Get($"WHERE LocationId = @locationId AND UpdateType IN ({string.Join(", ", remoteTypes)})", "1",
                Param("@locationId", SqlDbType.Int, locationId)).FirstOrDefault();
        }

        /// <summary>
        /// Highest locally made id (below 100000) queued for an item of this type, or 0.
        /// </summary>
        public int GetMaxLocalId(PendingUpdateTypes updateType)
        {
            return Convert.ToInt32(Scalar(mDbConnection, "SELECT COALESCE(MAX(UpdateId), 0) FROM PendingUpdates WHERE UpdateType = @updateType AND UpdateId < 100000",
                Param("@updateType", SqlDbType.Int, (int)updateType)));
        }

        /// <summary>
        /// Highest locally made tool id (below 100000) in the queue, or 0.
        /// </summary>
        public int GetMaxLocalToolId()
        {
            return Convert.ToInt32(Scalar(mDbConnection, "SELECT COALESCE(MAX(ToolId), 0) FROM PendingUpdates WHERE ToolId < 100000"));
        }
    }
}
