/*
 * Fetches a set of items with one main query plus extra queries sent in the same batch, and fills
 * each item with the rows of the extra result sets. GetDbQueries builds the main query and then
 * one query per MultiQuery, all with the same filters and extra joins. GetDbQuery and GetAll join
 * these into one semicolon-separated text, and Get reads the main result set first. Get then moves
 * to each further result set in the order of MultiQueries and hands every row to that entry's
 * extractor. The extractor also gets a dictionary of the main items, keyed by GetPrimaryKey.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlSystem.Interfaces;

namespace Database.Getters
{
    public abstract class AbstractMultiQueryGetter<T_GET> : AbstractGetter<T_GET> where T_GET : class, ILoggable
    {
        /// <summary>
        /// One extra query: its builders supply the select list and joins, and its extractor
        /// applies each row to an already-read item.
        /// </summary>
        protected class MultiQuery
        {
            /// <summary>
            /// Passed to SelectsGet and JoinsGet to build this query's select list and joins.
            /// </summary>
            public List<IQueryBuilder> JoinedGetters;
            /// <summary>
            /// Receives the reader on the current row, the main items keyed by GetPrimaryKey, and
            /// the item returned for the previous row (null on the first row); its return value
            /// becomes that previous item for the next row.
            /// </summary>
            public Func<(DbDataReader dr, IDictionary<int, T_GET> itemDictionary, T_GET lastItem), T_GET> Extractor;
            /// <summary>
            /// When null, the getter's OrderBy is used for this query.
            /// </summary>
            public string OrderByOverride;
        }

        protected IUserDefinedFieldCacheProvider mUserDefinedFieldCache;

        /// <summary>
        /// The list order must match the order of the extra result sets, since Get reads them one
        /// after another.
        /// </summary>
        protected virtual List<MultiQuery> MultiQueries { get; set; }

        /// <summary>
        /// Called from this constructor after the base constructor finishes, so overrides run
        /// before the subclass constructor body.
        /// </summary>
        protected abstract List<MultiQuery> GetMultiQueryJoinedGetter();

        /// <summary>
        /// Used to key the main items; ToDictionary throws on duplicate keys, so each item must
        /// appear only once in the main result.
        /// </summary>
        protected abstract int GetPrimaryKey(T_GET item);

        /// <summary>
        /// Passes null for the inherited alias and the parent join, so the getter always works at
        /// top level.
        /// </summary>
        public AbstractMultiQueryGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider userDefinedFieldCache = null)
            :base(dbConnection, null, null)
        {
            mUserDefinedFieldCache = userDefinedFieldCache;
            MultiQueries = GetMultiQueryJoinedGetter();
        }

        public override void RefreshDbConnection(DbConnection newConnection)
        {
            // A null list is skipped; each joined builder gets the new connection before the base
            // getter does.
            foreach (var multiQuery in MultiQueries ?? Enumerable.Empty<MultiQuery>())
                foreach (var getter in multiQuery.JoinedGetters)
                    getter.RefreshDbConnection(newConnection);
            base.RefreshDbConnection(newConnection);
        }

        /// <summary>
        /// Returns null only when the base has no parent join; any parent join throws instead.
        /// </summary>
        public override string JoinToParent => base.JoinToParent == null ? null : throw new NotSupportedException("Multi-query getters cannot be joined to a parent");

        /// <summary>
        /// The main query comes first, then one pair per MultiQuery; with two MultiQueries the list
        /// holds three pairs.
        /// </summary>
        protected List<(string DbQuery, string OrderBy)> GetDbQueries(List<string> filters = null, string additionalJoins = null)
        {
            var queries = new List<(string DbQuery, string OrderBy)>
            {
                GetDbQuerySplitOrderBy(filters, additionalJoins)
            };
            if (MultiQueries != null)
            {
                queries.AddRange(MultiQueries.Select(jg =>
                    (BuildQuery(SelectsGet(jg.JoinedGetters), JoinsGet(jg.JoinedGetters), additionalJoins, filters)
                    , jg.OrderByOverride ?? OrderBy)));
            }
            return queries;
        }

        /// <summary>
        /// A given orderByOverride replaces the order-by of every query in the batch, not just the
        /// main one.
        /// </summary>
        protected override string GetDbQuery(List<string> filters = null, string additionalJoins = null, string orderByOverride = null)
            => string.Join("; \n\n", GetDbQueries(filters, additionalJoins).Select(
                q => q.DbQuery + " \n\n" + (orderByOverride ?? q.OrderBy)));

        /// <summary>
        /// Every query is wrapped in a paging query keyed on PrimaryKey, so each result set covers
        /// the same page of items. The wrapped queries are then run as one batch.
        /// </summary>
        protected override List<T_GET> GetAll(int offset, int limit, out int count, string orderByOverride = null, List<string> filters = null, string additionalJoins = null, List<DbParameter> parameters = null)
        {
            var query = string.Join("; ", GetDbQueries(filters, additionalJoins).Select(dbQuery =>
                GetPagingQuery_MultiRowItemRead(dbQuery.DbQuery, dbQuery.OrderBy, PrimaryKey, orderByOverride)));
            return Get(query, parameters, offset, limit, out count);
        }

        /// <summary>
        /// The callback runs after the main result set has been read into items.
        /// </summary>
        protected override List<T_GET> Get(string dbQuery, List<DbParameter> parameters, Action<DbDataReader> additionalExtract = null)
        {
            return Get(DalFactory.WrapQueryInTransaction(dbQuery, false), parameters, additionalExtract, (dr, items) =>
            {
                var itemDictionary = items.ToDictionary(GetPrimaryKey);
                MultiQueries?.ForEach(mq =>
                {
                    // Moves to this MultiQuery's result set; skipping this call would feed the
                    // previous set's rows to the wrong extractor.
                    dr.NextResult();
                    // similar to anti-pattern mLastItem, but this is local to each extractor
                    T_GET lastItem = null;
                    // The previous item is reset for each MultiQuery, so one result set never
                    // continues an item from another.
                    while (dr.Read())
                    {
                        try
                        {
                            lastItem = mq.Extractor.Invoke((dr, itemDictionary, lastItem));
                        }
                        catch
                        {
                            // Logs the failing row, then rethrows the original exception
                            // unchanged.
                            Log.Write(Log.Type.ERROR, DataExtractionHelper.LogInfo(dr));
                            throw;
                        }
                    }
                });
            });
        }
    }
}
