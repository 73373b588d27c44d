using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Database.Getters;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// On a device, moves default tools and master tools to the ids the service gave them: the
    /// row under the new id is written, every reference is pointed at it, and the row under the
    /// old id is removed.
    /// </summary>
    public class DevicePartNumberSyncDb
    {
        /// <summary>
        /// The columns that hold a master tool id, with the table each is in.
        /// </summary>
        private static readonly (string table, string column)[] MasterToolReferences =
        {
            ("Tools", "MasterToolID"), ("DefaultTools", "MasterIdDefault"), ("Pockets", "MasterToolID"), ("Tags", "MasterToolID"),
            ("MasterMaintenance", "MasterToolID"), ("MasterToolsData", "MasterToolID"), ("MasterTools_Certifications", "MasterToolID"),
            ("Categories_MasterTools", "MasterToolId"), ("MasterToolsParentChild", "ParentId"), ("MasterToolsParentChild", "ChildId"),
            ("ToolQuantityMonitors", "MasterToolID")
        };

        private readonly DbConnection mDbConnection;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        /// <summary>
        /// deviceLocationId is the device's own location; the remapped rows are the whole local
        /// database, so it does not narrow them.
        /// </summary>
        public DevicePartNumberSyncDb(DbConnection dbConnection, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            mDbConnection = dbConnection;
            mUdfCache = udfCache;
        }

        public void RemapDevicePartNumbers(List<WcfDevicePartNumberSyncInfo> syncInfo)
        {
            syncInfo.ForEach(RemapDevicePartNumber);
        }

        /// <summary>
        /// Moves the device's default tool, and the master tool it points at, to the service's.
        /// </summary>
        public void RemapDevicePartNumber(WcfDevicePartNumberSyncInfo syncInfo)
        {
            RemapMasterTool(syncInfo.DeviceDefaultTool.MasterIdDefault, syncInfo.MasterToolUpdate);
            RemapDefaultTool(syncInfo.DeviceDefaultTool.Id, syncInfo.ServiceDefaultTool);
        }

        /// <summary>
        /// Stores the master tool of the update under its id and moves every reference from the old
        /// id to it.
        /// </summary>
        public void RemapMasterTool(int oldMasterToolId, WcfMasterToolUpdate update)
        {
            var masterToolDb = new MasterToolDb(mDbConnection, false, mUdfCache);
            if (new WcfMasterToolGetter(mDbConnection, mUdfCache).GetByPrimaryKey(update.Id) == null)
            {
                // The tag belongs to the old row until that row is removed below.
                var tag = update.MasterTool.Tag;
                update.MasterTool.Tag = null;
                masterToolDb.Add(update.MasterTool);
                update.MasterTool.Tag = tag;
            }
            else
            {
                masterToolDb.Update(update.MasterTool);
            }
            if (oldMasterToolId == update.Id)
                return;

            foreach (var (table, column) in MasterToolReferences)
                MoveReferences(table, column, oldMasterToolId, update.Id);
            DbCommandHelper.Delete(mDbConnection, "MasterTools", "ID", oldMasterToolId);
        }

        /// <summary>
        /// Stores the default tool under its id and moves the tools of the old default tool to it.
        /// </summary>
        public void RemapDefaultTool(int oldDefaultToolId, WcfDefaultTool newDefaultTool)
        {
            var defaultToolDb = new DefaultToolDb(mDbConnection, false);
            if (new WcfDefaultToolGetter(mDbConnection).GetByPrimaryKey(newDefaultTool.Id) == null)
                defaultToolDb.Add(newDefaultTool);
            else
                defaultToolDb.Update(newDefaultTool);
            if (oldDefaultToolId == newDefaultTool.Id)
                return;

            MoveReferences("Tools", "DefaultToolID", oldDefaultToolId, newDefaultTool.Id);
            DbCommandHelper.Delete(mDbConnection, "DefaultTools", "ID", oldDefaultToolId);
        }

        private void MoveReferences(string table, string column, int oldId, int newId)
        {
            Execute(mDbConnection, $"UPDATE {table} SET {column} = @newId WHERE {column} = @oldId",
                Param("@newId", SqlDbType.Int, newId), Param("@oldId", SqlDbType.Int, oldId));
        }
    }
}
