using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The master tools in each category (Categories_MasterTools), as relations with Id1 the category and Id2 the master tool.
    /// </summary>
    public class CategoryMasterToolsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// For the service database. Link changes have no event type of their own, so the Update
        /// methods return no events either way.
        /// </summary>
        public CategoryMasterToolsDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
        }

        public CategoryMasterToolsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "Categories_MasterTools", ("CategoryId", SqlDbType.Int, relation.Id1), ("MasterToolId", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "Categories_MasterTools", relations, new[] { ("CategoryId", typeof(int)), ("MasterToolId", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT CategoryId, MasterToolId FROM Categories_MasterTools",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["CategoryId"]), Id2 = Convert.ToInt32(r["MasterToolId"]) });
        }

        public List<int> GetMasterToolsForCategory(int id)
        {
            return ReadInts(mDbConnection, "SELECT MasterToolId FROM Categories_MasterTools WHERE CategoryId = @id", Param("@id", SqlDbType.Int, id));
        }

        public List<int> GetCategoriesForMasterTool(int id)
        {
            return ReadInts(mDbConnection, "SELECT CategoryId FROM Categories_MasterTools WHERE MasterToolId = @id", Param("@id", SqlDbType.Int, id));
        }

        /// <summary>
        /// Replaces the category's master tools; an empty list empties the category.
        /// </summary>
        public List<WcfEventLog> UpdateMasterToolsForCategory(int categoryId, IEnumerable<int> masterToolIds)
        {
            DbCommandHelper.Delete(mDbConnection, "Categories_MasterTools", "CategoryId", categoryId);
            Add((masterToolIds ?? Enumerable.Empty<int>()).Distinct().Select(id => new WcfIdRelation { Id1 = categoryId, Id2 = id }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
