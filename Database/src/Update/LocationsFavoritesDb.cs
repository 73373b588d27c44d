using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The favorite locations of each location (LocationsFavorites), as relations with Id1 the
    /// owning location and Id2 the favorite.
    /// </summary>
    public class LocationsFavoritesDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>, IDbDelete<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        public LocationsFavoritesDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "LocationsFavorites", ("LocationID", SqlDbType.Int, relation.Id1), ("FavoriteID", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "LocationsFavorites", relations, new[] { ("LocationID", typeof(int)), ("FavoriteID", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        /// <summary>
        /// Deletes the matching favorites; -1 on either side matches any location, so
        /// (location, -1) clears a location's list and (-1, location) takes it off every list.
        /// </summary>
        public void Delete(WcfIdRelation relation)
        {
            Execute(mDbConnection, "DELETE FROM LocationsFavorites WHERE (@locationId = -1 OR LocationID = @locationId) AND (@favoriteId = -1 OR FavoriteID = @favoriteId)",
                Param("@locationId", SqlDbType.Int, relation.Id1), Param("@favoriteId", SqlDbType.Int, relation.Id2));
        }
    }
}
