/*
 * Reads PersonalTools rows into WcfPersonalTool objects and adds each owner's display name from
 * Employees through a left join. Both filters join the tools-in-process table from a
 * WcfToolInProcessGetter created with this getter's Alias. They complete its LeftJoin text with a
 * PersonalToolID match and then run the conditions through GetDbQuery and Get.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfPersonalToolGetter : AbstractGetter<WcfPersonalTool>
    {
        public WcfPersonalToolGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table => "PersonalTools";

        protected override string LocalAlias => "pt";
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "OwnerID",
            "PartNumber",
            "Description",
            "Notes",
            "StatusFlags",
        };

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            var ownerTableAlias = Alias + "_OwnerTable";
            var joinedGetters = new List<IQueryBuilder>();
            // A left join keeps tools whose OwnerID has no Employees row, selecting NULL for their
            // OwnerDisplayName.
            joinedGetters.Add(new BasicQueryBuilder("LEFT JOIN Employees as " + ownerTableAlias + " ON " + ownerTableAlias + ".ID = " + Alias + ".OwnerID",
                                                    ownerTableAlias + ".DisplayName AS " + Alias + "_OwnerDisplayName"));
            return joinedGetters;
        }

        #region Custom Filters
        public List<WcfPersonalTool> FilterByOwnerIdAndDropOffCandidate(int includedOwnerId)
        {
            var toolInProcessGetter = new WcfToolInProcessGetter(mDbConnection, Alias);

            // Because the tools-in-process join is a left join, a tool with no in-process row has
            // all three columns NULL and passes, as does one whose in-process row has them all
            // NULL; any set value excludes the tool.
            var conditions = new List<string>
            {
                Alias + ".OwnerID = @includedOwnerId",
                toolInProcessGetter.Alias + ".Compartment IS NULL",
                toolInProcessGetter.Alias + ".DestLocationID IS NULL",
                toolInProcessGetter.Alias + ".TrackingID IS NULL"
            };

            var joins = toolInProcessGetter.LeftJoin + ".PersonalToolID = " + Alias + ".ID";

            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@includedOwnerId", SqlDbType.Int, includedOwnerId)
            };

            var result = Get(GetDbQuery(conditions, joins), parameters);
            return result;
        }

        public List<WcfPersonalTool> FilterByTrackingId(int trackingId)
        {
            var toolInProcessGetter = new WcfToolInProcessGetter(mDbConnection, Alias);

            // The equality test on TrackingID discards rows where the left join found no match, so
            // only tools with an in-process row carrying this tracking id come back.
            string conditions = toolInProcessGetter.Alias + ".TrackingID = @trackingId";

            var joins = toolInProcessGetter.LeftJoin + ".PersonalToolID = " + Alias + ".ID";

            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@trackingId", SqlDbType.Int, trackingId)
            };

            var result = Get(GetDbQuery(conditions, joins), parameters);
            return result;
        }

        #endregion

        public override WcfPersonalTool ExtractFromDataReader(DbDataReader dr)
        {
            int? id = ReadNullableInt(dr, "ID");
            // ID is the null-checked column; OwnerDisplayName comes from the joined Employees
            // select rather than from PersonalTools.
            if (id == null) { return null; }

            var result = new WcfPersonalTool
            {
                Id = id.Value,
                OwnerId = ReadInt(dr, "OwnerID"),

                PartNumber = ReadString(dr, "PartNumber"),
                Description = ReadString(dr, "Description"),
                Notes = ReadString(dr, "Notes"),
                StatusFlags = ReadULong(dr, "StatusFlags"),
                OwnerDisplayName = ReadString(dr, "OwnerDisplayName"),
            };

            return result;
        }
    }
}
