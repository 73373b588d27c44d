/*
 * Reads rows from the Pockets table into WcfPocket objects and offers lookups by drawer, device
 * location, foam-file number, ROI, tool and kit child tool. Most lookups pass a list of
 * conditions, sometimes with a join, through GetDbQuery to Get. The Get-prefixed methods keep only
 * the first result and give null when nothing matches. GetByKitChildToolId instead writes its
 * whole SELECT by hand around the getter's Selects and passes that text straight to Get.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfPocketGetter : AbstractGetter<WcfPocket>
    {
        public WcfPocketGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table => "Pockets";
        protected override string LocalAlias => StaticLocalAlias;

        /// <summary>
        /// Static so the local alias 'p' can be read without an instance; LocalAlias returns the
        /// same value.
        /// </summary>
        public static string StaticLocalAlias => "p";

        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "LocationID",
            "Drawer",
            "Tolerance",
            "ROIID",
            "MasterToolID",
            "FoamFilePartNumber",
            "FoamFileSNumber",
        };

        #region Custom Filters

        public List<WcfPocket> FilterByDrawerAndDeviceLocation(int drawer, int deviceLocationId)
        {
            var dbQuery = new List<string> { $"{Alias}.Drawer = @drawer", $"{Alias}.LocationID = @locationId" };

            var param = new List<DbParameter> {
                DalFactory.GetDbParameter("@drawer", SqlDbType.Int, drawer),
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, deviceLocationId)
            };

            var result = Get(GetDbQuery(dbQuery), param);

            return result;
        }

        public List<WcfPocket> FilterByDeviceLocation(int deviceLocationId)
        {
            var dbQuery = new List<string> { $"{Alias}.LocationID = @locationId" };

            var param = new List<DbParameter> {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, deviceLocationId)
            };

            var result = Get(GetDbQuery(dbQuery), param);

            return result;
        }
        public WcfPocket GetByDrawerAndSNumber(int drawer, int sNumber)
        {
            var dbQuery = new List<string> { $"{Alias}.Drawer = @drawer", $"{Alias}.FoamFileSNumber = @sNumber" };

            var param = new List<DbParameter> {
                DalFactory.GetDbParameter("@drawer", SqlDbType.Int, drawer),
                DalFactory.GetDbParameter("@sNumber", SqlDbType.Int, sNumber)
            };

            // If several pockets share the drawer and sNumber, only the first returned row is
            // used; with none, the result is null.
            var result = Get(GetDbQuery(dbQuery), param).FirstOrDefault();

            return result;
        }

        public WcfPocket GetByToolId(int toolId)
        {
            // Finds the pocket a tool sits in by inner joining Tools on PocketID; an unknown tool
            // id gives null.
            var joins = $"INNER JOIN Tools ON Tools.PocketID = {Alias}.ID";

            var condition = new List<string> { "Tools.ID = @toolId" };

            var param = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId),
            };

            var result = Get(GetDbQuery(condition, joins), param).FirstOrDefault();

            return result;
        }

        public WcfPocket GetByRoiId(int roiId)
        {
            var dbQuery = new List<string> { "ROIID = @roiId" };

            var param = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@roiId", SqlDbType.Int, roiId),
            };

            var result = Get(GetDbQuery(dbQuery), param).FirstOrDefault();

            return result;
        }

        public WcfPocket GetByKitChildToolId(int childToolId)
        {
            // Walks from the child tool to its top parent in ToolsParentChild, then to that top
            // parent's pocket, so a kit child resolves to the pocket holding the kit's top tool.
            // The text goes to Get as is, without GetDbQuery.
            string dbQuery = $"SELECT {Selects} \r\n" +
            "                FROM ToolsParentChild tpc\r\n" +
                "                INNER JOIN Tools t ON t.ID = tpc.TopParentID\r\n" +
                "                INNER JOIN " + Table + " AS " + Alias + " ON " + Alias + ".ID = t.PocketID\r\n" +
                "                  WHERE tpc.ChildID = @childToolId";

            var param = new List<DbParameter>(2)
            {
                DalFactory.GetDbParameter("@childToolId", SqlDbType.Int, childToolId),
            };
            var result = Get(dbQuery, param).FirstOrDefault();

            return result;
        }

        #endregion

        public override WcfPocket ExtractFromDataReader(DbDataReader dr)
        {
            int? id = ReadNullableInt(dr, "ID");
            // Tolerance and FoamFileSNumber may be NULL; ROIID and MasterToolID are read as
            // required ints.
            if (id == null) { return null; }

            var result = new WcfPocket
            {
                ID = id.Value,

                LocationID = ReadInt(dr, "LocationID"),
                Drawer = ReadInt(dr, "Drawer"),
                Tolerance = ReadNullableInt(dr, "Tolerance"),

                ROIID = ReadInt(dr, "ROIID"),

                MasterToolID = ReadInt(dr, "MasterToolID"),

                FoamFilePartNumber = ReadString(dr, "FoamFilePartNumber"),
                FoamFileSNumber = ReadNullableInt(dr, "FoamFileSNumber"),
            };

            return result;
        }
    }
}
