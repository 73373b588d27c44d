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
        private Func<int, int, WcfEventLog> mLinkAdded;
        private Func<int, int, WcfEventLog> mLinkRemoved;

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
        /// Set by the forms built with a LogInfo: the events of a link (id1, id2) added and removed.
        /// </summary>
        protected void LogLinks(Func<int, int, WcfEventLog> added, Func<int, int, WcfEventLog> removed)
        {
            mLinkAdded = added;
            mLinkRemoved = removed;
        }

        /// <summary>
        /// Replaces the ids linked to id1. With LogLinks set, the links added and removed are
        /// written to the event log and returned; otherwise no events.
        /// </summary>
        protected List<WcfEventLog> ReplaceId2s(int id1, IEnumerable<int> id2s)
        {
            var before = mLinkAdded == null ? null : GetId2s(id1);
            DbCommandHelper.Delete(mDbConnection, mTable, mColumn1, id1);
            var after = id2s.Distinct().ToList();
            Add(after.Select(id => new WcfIdRelation { Id1 = id1, Id2 = id }).ToList());
            return LogChanges(before, after, (id, added) => (added ? mLinkAdded : mLinkRemoved)(id1, id));
        }

        /// <summary>
        /// Replaces the ids linked to id2, logged as above.
        /// </summary>
        protected List<WcfEventLog> ReplaceId1s(int id2, IEnumerable<int> id1s)
        {
            var before = mLinkAdded == null ? null : GetId1s(id2);
            DbCommandHelper.Delete(mDbConnection, mTable, mColumn2, id2);
            var after = id1s.Distinct().ToList();
            Add(after.Select(id => new WcfIdRelation { Id1 = id, Id2 = id2 }).ToList());
            return LogChanges(before, after, (id, added) => (added ? mLinkAdded : mLinkRemoved)(id, id2));
        }

        /// <summary>
        /// One event per item added (in after only) or removed (in before only), written to the
        /// event log; none when before is null (no logging).
        /// </summary>
        internal static List<WcfEventLog> LogChanges<T>(List<T> before, List<T> after, Func<T, bool, WcfEventLog> build, DbConnection dbConnection)
        {
            if (before == null)
                return new List<WcfEventLog>();
            var logs = after.Except(before).Select(item => build(item, true)).Concat(before.Except(after).Select(item => build(item, false))).ToList();
            var eventLogDb = new EventLogDb(dbConnection, true);
            logs.ForEach(eventLogDb.AddEventLog);
            return logs;
        }

        private List<WcfEventLog> LogChanges(List<int> before, List<int> after, Func<int, bool, WcfEventLog> build) => LogChanges(before, after, build, mDbConnection);
    }
}
