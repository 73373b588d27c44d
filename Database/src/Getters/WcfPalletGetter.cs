/*
 * Reads Pallets rows, each linking a location with a pallet pocket and a tool pocket, into
 * WcfPallet objects keyed by the pair of pocket ids. Every filter method builds one condition over
 * this getter's Alias with a single int parameter and passes it through GetDbQuery to Get. The
 * drawer filter also passes an extra join to Pockets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfPalletGetter : AbstractGetter<WcfPallet, (int palletPocketId, int toolPocketId)>
    {
        public override string Table { get; } = "Pallets";
        protected override string LocalAlias { get; } = "pal";

        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "LocationID",
            "PalletPocketID",
            "ToolPocketID",
        };

        public WcfPalletGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        /// <summary>
        /// The key is composite, so PalletPocketID and ToolPocketID together identify one pallet
        /// row.
        /// </summary>
        internal override string PrimaryKey => $"{Alias}_PalletPocketID, {Alias}_ToolPocketID";

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters((int palletPocketId, int toolPocketId) key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>($"{Alias}.PalletPocketID = @palletPocketId", DalFactory.GetDbParameter("@palletPocketId", SqlDbType.Int, key.palletPocketId)),
                new Tuple<string, DbParameter>($"{Alias}.ToolPocketID = @toolPocketId", DalFactory.GetDbParameter("@toolPocketId", SqlDbType.Int, key.toolPocketId)),
            };
        }

        #region Custom Filters

        public List<WcfPallet> FilterByLocationId(int locationId)
        {
            var dbQuery = $"{Alias}.LocationID = @locationId";

            var param = new List<DbParameter> { DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId) };

            var result = Get(GetDbQuery(dbQuery), param);

            return result;
        }

        public List<WcfPallet> FilterByPalletPocketId(int palletPocketId)
        {
            var dbQuery = $"{Alias}.PalletPocketID = @palletPocketId";

            var param = new List<DbParameter> { DalFactory.GetDbParameter("@palletPocketId", SqlDbType.Int, palletPocketId) };

            var result = Get(GetDbQuery(dbQuery), param);

            return result;
        }

        public List<WcfPallet> FilterByEitherPocketId(int pocketId)
        {
            // The same @pocketId parameter serves both sides of the OR, and the parentheses keep
            // the OR grouped if the condition is combined with others; pocket 15 matches rows with
            // 15 in either column.
            var dbQuery = $"({Alias}.PalletPocketID = @pocketId OR {Alias}.ToolPocketID = @pocketId)";

            var param = new List<DbParameter> { DalFactory.GetDbParameter("@pocketId", SqlDbType.Int, pocketId) };

            var result = Get(GetDbQuery(dbQuery), param);

            return result;
        }

        public List<WcfPallet> FilterByDrawerNumber(int drawerNumber)
        {
            // The inner join drops pallets whose ToolPocketID has no row in Pockets, and the
            // drawer is matched through the tool pocket, not the pallet pocket.
            var joins = $"INNER JOIN Pockets ON Pockets.ID = {Alias}.ToolPocketID";

            var dbQuery = $"Pockets.Drawer = @drawerNumber";

            var param = new List<DbParameter> { DalFactory.GetDbParameter("@drawerNumber", SqlDbType.Int, drawerNumber) };

            var result = Get(GetDbQuery(dbQuery, joins), param);

            return result;
        }

        #endregion Custom Filters


        public override WcfPallet ExtractFromDataReader(DbDataReader dr)
        {
            int? locationID = ReadNullableInt(dr, "LocationID");
            // A null LocationID is taken as no pallet in the row, so null is returned instead of
            // an object.
            if (locationID == null) { return null; }

            var result = new WcfPallet
            {
                LocationID = locationID.Value,

                PalletPocketID = ReadInt(dr, "PalletPocketID"),
                ToolPocketID = ReadInt(dr, "ToolPocketID"),
            };

            return result;
        }
    }
}
