using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Base for the link tables of two ids, read and written as relations with Id1 in the first
    /// column and Id2 in the second.
    /// </summary>
    public abstract class AbstractIdRelationDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        protected readonly DbConnection mDbConnection;
        private readonly string mTable;
        private readonly string mColumn1;
        private readonly string mColumn2;

        protected AbstractIdRelationDb(DbConnection dbConnection, string table, string column1, string column2)
        {
            mDbConnection = dbConnection;
            mTable = table;
            mColumn1 = column1;
            mColumn2 = column2;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, mTable, (mColumn1, SqlDbType.Int, relation.Id1), (mColumn2, SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, mTable, relations, new[] { (mColumn1, typeof(int)), (mColumn2, typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, $"SELECT {mColumn1}, {mColumn2} FROM {mTable}",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r[mColumn1]), Id2 = Convert.ToInt32(r[mColumn2]) });
        }

        protected List<int> GetId2s(int id1)
        {
            return ReadInts(mDbConnection, $"SELECT {mColumn2} FROM {mTable} WHERE {mColumn1} = @id", Param("@id", SqlDbType.Int, id1));
        }

        protected List<int> GetId1s(int id2)
        {
            return ReadInts(mDbConnection, $"SELECT {mColumn1} FROM {mTable} WHERE {mColumn2} = @id", Param("@id", SqlDbType.Int, id2));
        }

        /// <summary>
        /// Replaces the ids linked to id1. Link changes have no event type of their own, so no
        /// events are returned.
        /// </summary>
        protected List<WcfEventLog> ReplaceId2s(int id1, IEnumerable<int> id2s)
        {
            DbCommandHelper.Delete(mDbConnection, mTable, mColumn1, id1);
            Add(id2s.Distinct().Select(id => new WcfIdRelation { Id1 = id1, Id2 = id }).ToList());
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Replaces the ids linked to id2; no events, as above.
        /// </summary>
        protected List<WcfEventLog> ReplaceId1s(int id2, IEnumerable<int> id1s)
        {
            DbCommandHelper.Delete(mDbConnection, mTable, mColumn2, id2);
            Add(id1s.Distinct().Select(id => new WcfIdRelation { Id1 = id, Id2 = id2 }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
