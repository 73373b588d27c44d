/*
 * Reads rows of the Groups table into WcfGroup objects. It offers lookups by name, by id, and by
 * whether a group's home location lies under a given ancestor in LocationsClosure. The
 * two-argument extractor lets callers that already read the id build the object from the same row.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfGroupGetter : AbstractGetter<WcfGroup>
    {
        #region Setup

        public override string Table { get; } = "Groups";

        protected override string LocalAlias { get; } = "g";

        protected override List<string> ColumnNames { get; } = new List<string> {"ID", "Deactivated", "Name", "HomeLocationID"};

        public WcfGroupGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) {}

        #endregion Setup

        #region Utility

        public WcfGroup GetByName(string name)
        {
            // A null name is sent as string.Empty so the parameter value is never null. Only the
            // first match is returned, or null when none match.
            var filters = new List<string> { Alias + ".Name = @name" };
            var parameters = new List<DbParameter>
                             {
                                 DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name ?? string.Empty)
                             };
            return Get(GetDbQuery(filters), parameters).FirstOrDefault();
        }

        public List<WcfGroup> FilterByHomeLocationAncestor(int ancestorLocationId)
        {
            // The INNER JOIN drops groups whose home location has no closure row under the
            // ancestor. The "_lc" suffix keeps this alias distinct from the group's own alias.
            var joins = @"INNER JOIN LocationsClosure " + Alias + @"_lc ON " + Alias + @"_lc.Descendant = " + Alias + @".HomeLocationId";
            var filters = Alias + @"_lc.Ancestor = @locationId";
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@locationId", SqlDbType.Int, ancestorLocationId) };

            return Get(GetDbQuery(filters, joins), parameters);
        }

        public WcfGroup GetByIdAndHomeLocationAncestor(int id, int ancestorLocationId)
        {
            // The id and ancestor conditions are ANDed, so a group outside the ancestor's subtree
            // yields null even when the id exists.
            var joins = @"INNER JOIN LocationsClosure " + Alias + @"_lc ON " + Alias + @"_lc.Descendant = " + Alias + @".HomeLocationId";
            var filters = new List<string>
                           {
                               Alias + "_lc.Ancestor = @locationId",
                               Alias + ".ID = @id"
                           };

            var parameters = new List<DbParameter>
                             {
                                 DalFactory.GetDbParameter("@locationId", SqlDbType.Int, ancestorLocationId),
                                 DalFactory.GetDbParameter("@id", SqlDbType.Int, id)
                             };
            return Get(GetDbQuery(filters, joins), parameters).FirstOrDefault();
        }

        /// <summary>
        /// HomeLocationID is read as a non-null int, so this expects every group row to carry one.
        /// </summary>
        public WcfGroup ExtractFromDataReader(DbDataReader dr, int id)
        {
            return new WcfGroup
            {
                Id = id,
                Deactivated = ReadBoolean(dr, "Deactivated"),
                Name = ReadString(dr, "Name"),
                HomeLocationId = ReadInt(dr, "HomeLocationID")
            };
        }

        public override WcfGroup ExtractFromDataReader(DbDataReader dr)
        {
            // WARNING: If any properties are added in this function a corresponding method will need to be added to every getter that uses ExtractFromDataReader._BASE

            var id = ExtractIdFromDataReader(dr);

            // A missing id means no group row, for example from an unmatched LEFT JOIN, so no
            // object is built.
            if (id == null)
                return null;

            return ExtractFromDataReader(dr, id.Value);
        }

        #endregion Utility
    }
}
