/*
 * Reads Reports rows into WcfReport objects and finds reports by owner, or by name within an
 * owner. Both filters build their conditions as text over this getter's Alias, bind parameters,
 * and run them through GetDbQuery and Get.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfReportGetter : AbstractGetter<WcfReport>
    {
        public override string Table { get; } = "Reports";
        protected override string LocalAlias { get; } = "rep";
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "Id",
            "Name",
            "Description",
            "ReportType",
            "Owner",
            "Data",
        };

        public WcfReportGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public List<WcfReport> FilterByOwnerId(int ownerId, bool includePublicReports)
        {
            // With includePublicReports true and owner 12, the condition is (Alias.Owner IS NULL
            // OR Alias.Owner = @employeeId), so ownerless reports are included; false leaves only
            // the equality test inside the parentheses.
            var dbQuery = new List<string>() { "(" + (includePublicReports ? Alias + ".Owner IS NULL OR " : string.Empty) + Alias + ".Owner = @employeeId)" };

            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, ownerId),
            };

            var result = Get(GetDbQuery(dbQuery), parameters);

            return result;
        }

        public WcfReport GetByNameForOwnerId(string name, int? ownerId)
        {
            // A null ownerId switches the owner test to IS NULL, since = NULL never matches; a
            // null name is bound as an empty string. Only the first match is returned, or null if
            // there is none.
            var dbQuery = new List<string>() { $@"{Alias}.Name = @name", $@"{Alias}.Owner {(ownerId != null ? "= @ownerId " : "IS NULL")}" };
            var param =
                new List<DbParameter>
                {
                    DalFactory.GetDbParameter("@ownerId", SqlDbType.Int, ownerId ?? (object)System.DBNull.Value),
                    DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name ?? string.Empty)
                };

            var result = Get(GetDbQuery(dbQuery), param).FirstOrDefault();

            return result;
        }

        public override WcfReport ExtractFromDataReader(DbDataReader dr)
        {
            int? id = ReadNullableInt(dr, "ID");
            if (id == null) { return null; }

            var result = new WcfReport(
                id.Value,
                ReadString(dr, "Name"),
                ReadString(dr, "Description"),
                (ReportTypes)ReadInt(dr, "ReportType"),
                ReadNullableInt(dr, "Owner"),
                ReadString(dr, "Data"), false);

            return result;
        }
    }
}
