/*
 * Reads master maintenance records, each paired with a flag that says whether any tool maintenance
 * refers to it. GetJoinedGetters creates the master maintenance getter and a tool maintenance
 * getter joined on MasterMaintenanceID. The table, key, id and ordering members all forward to the
 * master maintenance getter, so GetJoinedGetters has to run before any of them. Rows come back
 * ordered by master id, and the three-argument extractor folds consecutive rows with the same id
 * into one item.
 */
using Database.DataObjects;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Database.Getters
{
    public class MasterMaintenanceWithRelationshipInfoGetter : AbstractGetter<MasterMaintenanceWithRelationshipInfo>
    {
        /// <summary>
        /// Created in GetJoinedGetters and null until then, so Table, PrimaryKey, GetMaxId and
        /// OrderBy can only be used after that call.
        /// </summary>
        private WcfMasterMaintenanceGetter mWcfMasterMaintenanceGetter;
        private WcfToolMaintenanceGetter mWcfToolMaintenanceGetter;

        protected override List<string> ColumnNames { get; } = new List<string>();
        public MasterMaintenanceWithRelationshipInfoGetter(DbConnection dbConnection)
            : base(dbConnection, null, null)
        {
        }

        public override string Table => mWcfMasterMaintenanceGetter.Table;
        protected override string LocalAlias => "mmwr";
        protected override string TableWithAlias => Table + " AS " + mWcfMasterMaintenanceGetter.Alias;

        internal override string PrimaryKey => mWcfMasterMaintenanceGetter.PrimaryKey;
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfMasterMaintenanceGetter.GetPrimaryKeyFilters(key);
        }

        public override int GetMaxId()
        {
            return mWcfMasterMaintenanceGetter.GetMaxId();
        }

        public override int GetNextAvailableLocalId()
        {
            return mWcfMasterMaintenanceGetter.GetNextAvailableLocalId();
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfMasterMaintenanceGetter = new WcfMasterMaintenanceGetter(mDbConnection, Alias, null);
            // A master with several tool maintenances appears in several rows, one for each
            // matching tool maintenance.
            mWcfToolMaintenanceGetter = new WcfToolMaintenanceGetter(mDbConnection, Alias, "MasterMaintenanceID = " + mWcfMasterMaintenanceGetter.Alias + ".ID");
            return new List<IQueryBuilder> { mWcfMasterMaintenanceGetter, mWcfToolMaintenanceGetter };
        }
        /// <summary>
        /// Sorting by master id keeps all rows of one master next to each other, which the lastItem
        /// comparison in the extractor depends on.
        /// </summary>
        protected override string OrderBy => "ORDER BY " + mWcfMasterMaintenanceGetter.Alias + "_ID";
        protected override bool SingleItemRequiresMutipleReads => true;

        public override MasterMaintenanceWithRelationshipInfo ExtractFromDataReader(DbDataReader dr)
        {
            throw new NotSupportedException();
        }

        public override MasterMaintenanceWithRelationshipInfo ExtractFromDataReader(DbDataReader dr, List<MasterMaintenanceWithRelationshipInfo> items, MasterMaintenanceWithRelationshipInfo lastItem)
        {
            MasterMaintenanceWithRelationshipInfo item;

            int? key = mWcfMasterMaintenanceGetter.ExtractIdFromDataReader(dr);
            // A new item starts whenever the id differs from the previous item's id, so ids 4, 4,
            // 9 give two items. With no lastItem and a null id, both sides are null, so nothing is
            // added and null is returned.
            if (lastItem?.MasterMaintenance.Id != key)
            {
                item = new MasterMaintenanceWithRelationshipInfo
                {
                    MasterMaintenance = mWcfMasterMaintenanceGetter.ExtractFromDataReader(dr),
                    HasMaintenances = mWcfToolMaintenanceGetter.ExtractFromDataReader(dr) != null
                };

                items.Add(item);
            }
            else
            {
                item = lastItem;
            }

            return item;
        }
    }
}
