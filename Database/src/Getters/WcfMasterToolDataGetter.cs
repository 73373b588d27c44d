/*
 * Reads the signature constants stored for each master tool in MasterToolsData, keyed by
 * MasterToolID instead of an ID column. FilterByDrawer limits the results to master tools that
 * appear in Pockets, optionally within one drawer.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfMasterToolDataGetter : AbstractGetter<WcfMasterToolData>
    {
        protected override List<string> ColumnNames { get; } = new List<string> { "MasterToolID", "SignatureConstants" };

        public WcfMasterToolDataGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table => "MasterToolsData";
        protected override string LocalAlias => "mtd";

        /// <summary>
        /// The key column is MasterToolID, so both the key filter below and GetMaxId use it.
        /// </summary>
        internal override string PrimaryKey => Alias + "_MasterToolID";

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>($"{Alias}.MasterToolID = @targetId", DalFactory.GetDbParameter("@targetId", System.Data.SqlDbType.Int, key)),
            };
        }

        /// <summary>
        /// Allocating a local id is not supported and throws NotSupportedException.
        /// </summary>
        public override int GetNextAvailableLocalId() => throw new NotSupportedException();
        public override int GetMaxId() => GetMaxId("MasterToolID");

        //Gets the tool datas corresponding to a drawer (Used to get which master tool data to download for template file creation)
        public List<WcfMasterToolData> FilterByDrawer(int? drawer)
        {
            // With a null drawer no WHERE clause is added, so every master tool that has any
            // pocket matches. The @drawer parameter is still supplied, bound to -1, but the query
            // does not reference it.
            var optionalWhereClause = drawer.HasValue ? "WHERE Drawer = @drawer" : string.Empty;
            var query = GetDbQuery(Alias + ".MasterToolID IN (SELECT MasterToolID FROM Pockets " + optionalWhereClause + ")");
            var parameters = new List<DbParameter>() { DalFactory.GetDbParameter("@drawer", System.Data.SqlDbType.Int, drawer ?? -1) };

            return Get(query, parameters);
        }

        public override WcfMasterToolData ExtractFromDataReader(DbDataReader dr)
        {
            // A null MasterToolID yields null.
            var id = ReadNullableInt(dr, "MasterToolID");
            if (!id.HasValue)
            {
                return null;
            }

            return new WcfMasterToolData
            {
                MasterToolId = id.Value,
                SignatureConstants = ReadString(dr, nameof(WcfMasterToolData.SignatureConstants)),
            };
        }
    }
}
