/*
 * Builds audit type objects from rows of the AuditTypes table, each with the custom text read
 * through a joined getter that this class creates when the base class asks for its joins. Lookups
 * build a list of WHERE filters and matching parameters, then pass both to Get with the query text
 * from GetDbQuery. Extraction turns each row into one object, or null when the row holds no audit
 * type.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads audit types with their custom text joined on CustomTextID.
    /// </summary>
    public class WcfAuditTypeGetter : AbstractGetter<WcfAuditType>
    {
        /// <summary>
        /// Assigned only in GetJoinedGetters and used by ExtractFromDataReader, so the joins must
        /// be requested before any row is read.
        /// </summary>
        private WcfCustomTextGetter mWcfCustomTextGetter;
        public override string Table { get; } = "AuditTypes";
        protected override string LocalAlias { get; } = "at";

        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "Name",
            "ConfirmationType",
            "ToolType",
            "DualUser",
            "AssumeConfirm",
            "OptionsSerialized"
        };

        public WcfAuditTypeGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // The custom text getter inherits this getter's alias and joins where its ID equals
            // this table's CustomTextID, so one row carries both.
            mWcfCustomTextGetter = new WcfCustomTextGetter(mDbConnection, Alias, "ID = " + Alias + ".CustomTextID");

            return new List<IQueryBuilder>
            {
                mWcfCustomTextGetter
            };
        }

        public WcfAuditType GetByName(string name)
        {
            var filters = new List<string>
            {
                Alias + ".Name = @name"
            };

            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name ?? string.Empty)
            };

            // Takes only the first match when several audit types share a name.
            return Get(GetDbQuery(filters), parameters).FirstOrDefault();
        }

        /// <summary>
        /// Returns audit types linked to locationId or to any of its ancestors, so a type assigned
        /// to a parent location also applies below it.
        /// </summary>
        public List<WcfAuditType> FilterByLocation(int locationId)
        {
            // Example: given a closure row with Ancestor 2 and Descendant 7, and an audit type
            // linked to location 2, a call with 7 finds that type through the subquery.
            List<string> filters = new List<string>
            {
                Alias + ".ID IN (" +
                    "SELECT AuditTypeID FROM AuditTypes_Locations " +
                    "INNER JOIN LocationsClosure as " + Alias + "_lc ON " + Alias + "_lc.Ancestor = LocationID " +
                    "WHERE " + Alias + "_lc.Descendant = @locationId" +
                ")"
            };

            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId)
            };

            return Get(GetDbQuery(filters), parameters);
        }

        public override WcfAuditType ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID means the row has no audit type, so null is returned instead of an object.
            int? ID = ReadNullableInt(dr, "ID");
            if (ID == null)
                return null;

            // ConfirmationType and ToolType are cast straight to their enums, so an integer with
            // no named member still gives a value rather than failing.
            return new WcfAuditType(
                ID.Value,
                ReadString(dr, "Name"),
                (AuditConfirmationTypes)ReadInt(dr, "ConfirmationType"),
                (AuditToolTypes)ReadInt(dr, "ToolType"),
                ReadBoolean(dr, "DualUser"),
                ReadBoolean(dr, "AssumeConfirm"),
                mWcfCustomTextGetter.ExtractFromDataReader(dr),
                ReadString(dr, "OptionsSerialized"));
        }
    }
}
