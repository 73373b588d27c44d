/*
 * Reads location–favorite id pairs from LocationsFavorites as WcfIdRelation values. They can be
 * read for one location, or for the locations recorded as ancestors of a given location in
 * LocationsClosure. The key is composite, so PrimaryKey names both columns and
 * GetPrimaryKeyFilters yields one filter per part.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfLocationsFavoritesGetter : AbstractGetter<WcfIdRelation, (int LocationId, int FavoriteId)>
    {
        public override string Table { get; } = "LocationsFavorites";
        protected override string LocalAlias { get; } = "lf";
        protected override List<string> ColumnNames { get; } = new List<string> { "LocationID", "FavoriteID" };

        public WcfLocationsFavoritesGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        /// <summary>
        /// Two aliased columns separated by a comma, matching the two-part tuple key.
        /// </summary>
        internal override string PrimaryKey => Alias + "_LocationID, " + Alias + "_FavoriteID";
        /// <summary>
        /// Both filters have to apply together to select one relation.
        /// </summary>
        internal override List<System.Tuple<string, DbParameter>> GetPrimaryKeyFilters((int LocationId, int FavoriteId) key)
        {
            return new List<System.Tuple<string, DbParameter>>()
            {
                new System.Tuple<string, DbParameter>(Alias + ".LocationID = @locationID", DalFactory.GetDbParameter("@locationID", System.Data.SqlDbType.Char, key.LocationId)),
                new System.Tuple<string, DbParameter>(Alias + ".FavoriteID = @favoriteID", DalFactory.GetDbParameter("@favoriteID", System.Data.SqlDbType.Char, key.FavoriteId)),
            };
        }

        public List<WcfIdRelation> FilterByLocationTreeBranch(int branchLocationId)
        {
            // The branch id is bound inside the join condition, so the INNER JOIN alone keeps only
            // favorites whose LocationID is listed as an ancestor of that branch; no WHERE filters
            // are passed.
            var joinClause = $@"
                INNER JOIN LocationsClosure 
                ON LocationsClosure.Descendant = @branchLocationID AND LocationsClosure.Ancestor = {Alias}.LocationID";
            var parameters = new List<DbParameter> {
                DalFactory.GetDbParameter("@branchLocationID", System.Data.SqlDbType.Int, branchLocationId)
            };
            return Get(GetDbQuery((List<string>)null, joinClause), parameters);
        }

        public List<WcfIdRelation> FilterByLocationId(int locationId)
        {
            // Filters directly on LocationId, with no closure lookup, so only the given location's
            // own favorites are returned.
            var filters = new List<string> { Alias + ".LocationId = @locationId" };
            var parameters = new List<DbParameter> {
                DalFactory.GetDbParameter("@locationId", System.Data.SqlDbType.Int, locationId)
            };
            return Get(GetDbQuery(filters), parameters);
        }

        public override WcfIdRelation ExtractFromDataReader(DbDataReader dr)
        {
            // A null LocationID yields null instead of a relation. Otherwise Id1 holds the
            // location and Id2 the favorite.
            var id1 = ReadNullableInt(dr, "LocationID");
            if (!id1.HasValue)
            {
                return null;
            }

            return new WcfIdRelation
            {
                Id1 = id1.Value,
                Id2 = ReadInt(dr, "FavoriteID"),
            };
        }
    }
}
