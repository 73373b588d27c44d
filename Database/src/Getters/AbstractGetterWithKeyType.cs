/*
 * Builds SELECT statements for one table plus a tree of joined child getters, runs them on a
 * shared DbConnection, and turns reader rows into T_GET objects. Each getter aliases its columns
 * as Alias_Column, and child aliases carry the parent's prefix, so one flat row can feed every
 * level of the tree through the Read helpers. A query is assembled from Selects, Joins, optional
 * extra joins and WHERE filters, with ORDER BY kept apart so the body can be wrapped in CTEs for
 * paging. Paged reads attach a TotalRows count to each row, and extended filters are turned by
 * subclass handlers into filters, parameters and joins before the query runs.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using ToolControlSystem.Enums;
using Database.Update;
using Common;
using Newtonsoft.Json.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// T_GET is limited to reference types so that null can stand for "no row" in GetByPrimaryKey
    /// and GetByAlternate; T_PK is whatever GetPrimaryKeyFilters turns into WHERE conditions.
    /// </summary>
    public abstract class AbstractGetter<T_GET, T_PK> : IQueryBuilder, IGetter<T_GET, T_PK> 
        where T_GET : class
    {

        /// <summary>
        /// Shared with every joined getter; RefreshDbConnection replaces it down the whole tree.
        /// </summary>
        protected DbConnection mDbConnection;
        /// <summary>
        /// Text appended after "ON Alias." when this getter is joined under a parent; null makes
        /// JoinToParent null, so the parent adds no join for this getter.
        /// </summary>
        private readonly string mLeftJoinToParent;

        #region Meta info

        public abstract string Table { get; }
        protected abstract string LocalAlias { get; }
        protected abstract List<string> ColumnNames { get; }

        /// <summary>
        /// Used in the default ORDER BY and, in multi-row paging, as a column of Data_CTE, so it
        /// must resolve in both places.
        /// </summary>
        internal abstract string PrimaryKey { get; }

        /// <summary>
        /// Each tuple is a WHERE condition and its parameter; the parameter may be null for
        /// conditions that need none.
        /// </summary>
        internal abstract List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(T_PK key);

        public abstract T_GET ExtractFromDataReader(DbDataReader dr);
        #endregion


        #region Constructors

        protected AbstractGetter(DbConnection dbConnection, string inheritedAlias, string leftJoinToParent)
        {
            mDbConnection = dbConnection;
            Alias = FormatAlias(inheritedAlias, LocalAlias);
            mLeftJoinToParent = leftJoinToParent;

            // GetJoinedGetters is virtual and is called here, before any derived constructor body
            // has run, so an override can only use state that is already set at this point.
            JoinedGetters = GetJoinedGetters();
        }

        /// <summary>
        /// Recurses through JoinedGetters so the whole tree moves to the new connection.
        /// </summary>
        public virtual void RefreshDbConnection(DbConnection newConnection)
        {
            mDbConnection = newConnection;
            foreach (var queryBuilder in JoinedGetters)
                queryBuilder.RefreshDbConnection(newConnection);
        }

        protected static string FormatAlias(string inheritedAlias, string localAlias)
        {
            // Example: inherited "p" and local "tool" give "p_tool"; a null inherited alias leaves
            // just "tool".
            return inheritedAlias == null ? localAlias : $"{inheritedAlias}_{localAlias}";
        }
        #endregion


        #region Query Construction

        #region Abstract Query Properties


        public string Alias { get; }

        /// <summary>
        /// Example: Table "X", Alias "p_x" and leftJoinToParent "Id = p.XId" give "LEFT JOIN X AS
        /// p_x ON p_x.Id = p.XId".
        /// </summary>
        public virtual string JoinToParent => mLeftJoinToParent == null ? null : $"{LeftJoin}.{mLeftJoinToParent}";

        protected virtual string TableWithAlias => $"{Table} AS {Alias}";

        /// <summary>
        /// Both end in "ON Alias", so the caller must append the rest of the condition, starting
        /// with "." and a column.
        /// </summary>
        public virtual string LeftJoin => $"LEFT JOIN {TableWithAlias} ON {Alias}";
        public virtual string InnerJoin => $"INNER JOIN {TableWithAlias} ON {Alias}";

        #endregion


        #region Query Joins

        /// <summary>
        /// Filled once in the constructor; Selects, Joins and RefreshDbConnection all walk this
        /// list.
        /// </summary>
        protected List<IQueryBuilder> JoinedGetters { get; }

        protected virtual List<IQueryBuilder> GetJoinedGetters()
        {
            return new List<IQueryBuilder>(0);
        }


        public string Selects => SelectsGet(JoinedGetters);

        protected internal string SelectsGet(List<IQueryBuilder> joinedGetters)
        {
            // Null children and children without selects are skipped; a null list yields only this
            // getter's own columns.
            IEnumerable<string> joinedSelects = joinedGetters?.Select(je => je?.Selects)
                .Where(sel => sel != null) ?? new List<string>(0);

            // Each column becomes "Alias.Col AS Alias_Col", e.g. alias "t" and column "Id" give
            // "t.Id AS t_Id", the name the Read helpers look up. Child select blocks follow this
            // getter's own columns in the same comma-separated list.
            return ClassNameAndAliasCommentHeader(ColumnNames.Select(n => $"{Alias}.{n} AS {Alias}_{n}").Concat(joinedSelects), ",");
        }

        public string Joins => JoinsGet(JoinedGetters);

        protected string JoinsGet(List<IQueryBuilder> joinedGetters)
        {
            if (joinedGetters == null)
                return string.Empty;
            // Direct children's join clauses come first, then each child's own nested joins, so
            // every direct child is joined before any deeper one.
            var queryJoins = joinedGetters.Select(jg => jg?.JoinToParent)
                .Concat(joinedGetters.Select(je => je?.Joins))
                .Where(join => join != null);

            return ClassNameAndAliasCommentHeader(queryJoins);
        }

        private string ClassNameAndAliasCommentHeader(IEnumerable<string> querySegment, string additionalSeparator = null)
        {
            // The header names the runtime subclass and its alias, so the generated SQL shows
            // which getter produced each block.
            return SQLCommentHeader(querySegment, $"{GetType().Name} ({Alias})", additionalSeparator);
        }

        private string SQLCommentHeader(string querySegment, string commentTitle)
        {
            // An empty segment gets no header, so a getter without joins adds no Joins block.
            if(string.IsNullOrEmpty(querySegment))
                return querySegment;
            return SQLCommentHeader(querySegment.Split(new[] {"\r\n", "\r", "\n"}, StringSplitOptions.None), commentTitle);
        }

        private string SQLCommentHeader(IEnumerable<string> querySegment, string commentTitle, string additionalSeparator = null)
        {
            // Lines are joined by the extra separator plus a newline, e.g. "," turns select items
            // into a comma list; each line is indented three spaces.
            var dblEndLine = $"{additionalSeparator}\n";
            string subQueryText = string.Join(dblEndLine, querySegment.Select(txt=>$"   {txt} "));
            return "\n/*** " + commentTitle + " ***/\n" + subQueryText;
        }
        #endregion


        #region Database Querying

        #region Build General Filtered Query (for dependent getters that implement IQueryBuilder)
        /// <summary>
        /// When set, this condition is placed first in the WHERE clause of every query BuildQuery
        /// makes.
        /// </summary>
        protected virtual string Filter_AllQueries => null;

        /// <summary>
        /// Kept out of the body by GetDbQuerySplitOrderBy so paging can wrap the body in a CTE and
        /// order outside it; SQL Server rejects ORDER BY inside a CTE without TOP or OFFSET.
        /// </summary>
        protected virtual string OrderBy => $"ORDER BY {PrimaryKey}";

        protected string GetDbQuery(string filter = null, string additionalJoins = null)
        {
            // A single filter is wrapped in a one-item list; null means no caller filter.
            return GetDbQuery(filter == null ? null : new List<string>(1) {filter}, additionalJoins);
        }

        protected virtual string GetDbQuery(List<string> filters = null, string additionalJoins = null, string orderByOverride = null)
        {
            var (query, orderBy) = GetDbQuerySplitOrderBy(filters, additionalJoins);
            // orderByOverride, when given, replaces the default ORDER BY text whole.
            return $"{query} \n\n{orderByOverride ?? orderBy}";
        }

        protected (string query, string orderBy) GetDbQuerySplitOrderBy(List<string> filters = null, string additionalJoins = null)
        {
            return (BuildQuery(Selects, Joins, additionalJoins, filters), OrderBy);
        }

        protected string BuildQuery(string selects, string joins, string additionalJoins, List<string> filters)
        {
            // Inserting into the caller's list means the passed filters list gains this condition;
            // a null list is replaced by a new one.
            if (Filter_AllQueries != null)
            {
                if(filters == null)
                    filters = new List<string>(1);
                filters.Insert(0, Filter_AllQueries);
            }

            string whereClause = null;
            if (filters?.Count > 0)
                whereClause = $"WHERE \n   {string.Join(" AND \n ", filters)}";

            // The Filter block always gets a header, since the "\n" between additionalJoins and
            // whereClause makes it non-empty; a null in either becomes empty text.
            return $"SELECT \n{selects} " +
                   $"\n\nFROM {TableWithAlias} \n" +
                   $"{SQLCommentHeader(joins ?? "", "Joins")} \n" +
                   $"{SQLCommentHeader(additionalJoins + "\n" + whereClause, "Filter")} ";
        }
        #endregion


        #region Database Querying - Paging
        
        private string GetPagingDbQuery_SingleRowItemRead(string dbQuery, string orderBy)
        {
            
            // TotalRows counts every row of the unpaged query and is cross-joined onto each
            // returned row; the caller must supply @offset and @limit.
            return $@"
                    WITH Data_CTE  
                    AS 
                    ( 
                        {dbQuery}
                    ), 
                    Count_CTE 
                    AS 
                    ( 
                        SELECT COUNT(*) AS TotalRows FROM Data_CTE 
                    ) 
                    SELECT * 
                    FROM Data_CTE 
                    CROSS JOIN Count_CTE
                    {orderBy} 
                    OFFSET @offset ROWS 
                    FETCH NEXT @limit ROWS ONLY";
        }

        protected string GetPagingQuery_MultiRowItemRead(string query, string orderBy, string primaryKey, string orderByOverride)
        {
            // Pages by distinct primary key rather than by row, so an item spread over several
            // rows is never split. Example: offset 10, limit 5 picks the 11th to 15th keys, ranked
            // by each key's first row under the ordering, and returns all their rows; TotalRows
            // counts keys, not rows.
            return $@"
                        WITH Data_CTE AS
                        (
                            {query}
                        ),
                        Grouped_CTE AS 
                        ( 
                            SELECT {primaryKey} FROM Data_CTE
                            GROUP BY {primaryKey} 
                        ), 
                        Count_CTE AS 
                        ( 
                            SELECT COUNT(*) AS TotalRows FROM Grouped_CTE 
                        ) 
                        SELECT * 
                        FROM Data_CTE 
                        CROSS JOIN Count_CTE
                        WHERE {primaryKey} IN  (
                            SELECT {primaryKey} FROM 
                            (
                                SELECT {primaryKey}, ROW_NUMBER() OVER ({(orderByOverride ?? "ORDER BY "+primaryKey)}) AS Ordered_RowNum
                                FROM Data_CTE
                            ) AS Ordered_Rows
                            GROUP BY {primaryKey}
                            ORDER BY MIN(Ordered_RowNum) 
                            OFFSET @offset ROWS 
                            FETCH NEXT @limit ROWS ONLY)
                        {(orderByOverride ?? orderBy)}";
        }
        #endregion
        

        #region Database Querying - Primary Key Get
        
        private string GetByPrimaryKeyDbQuery(T_PK key, out List<DbParameter> parameters)
        {
            var keyFilters = GetPrimaryKeyFilters(key);
            // Null parameters are dropped, so a key condition may be written without one.
            parameters = keyFilters.Select(pk => pk.Item2).Where(p => p != null).ToList();
            return GetDbQuery(keyFilters.Select(pk => pk.Item1).ToList());
        }
        #endregion
        #endregion


        #region ExtendedFilters

        /// <summary>
        /// Extended filter names are paths split on this character, e.g. "A-B" becomes ["A", "B"];
        /// GetParameterName joins them back.
        /// </summary>
        public const char PARAMETER_PATH_DELIMITER = '-';

        public static List<string> GetParameterPath(string parameterName)
        {
            return parameterName.Split(PARAMETER_PATH_DELIMITER).ToList();
        }

        public static string GetParameterName(IEnumerable<string> parameterPath)
        {
            return string.Join(PARAMETER_PATH_DELIMITER.ToString(), parameterPath);
        }

        /// <summary>
        /// Each extended filter is resolved to a handler that adds to filters, parameters and
        /// additionalJoins, and may register cleanup, before getter runs, so getter must read those
        /// same lists. Cleanup tasks run in the finally block whether getter succeeds, throws, or a
        /// later handler fails.
        /// </summary>
        protected (List<T_GET>, int) ExtendedFilteringWrapper(List<KeyValuePair<string, string>> extendedFiltering, Func<(List<T_GET> results, int count)> getter, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins)
        {
            List<Action> cleanupTasks = null;
            try
            {
                if (extendedFiltering != null)
                {
                    cleanupTasks = new List<Action>();
                    foreach (var ext in extendedFiltering)
                    {
                        var handler = GetExtendedFilteringHandler(GetParameterPath(ext.Key), ext.Value, filters, parameters, additionalJoins, cleanupTasks);
                        // A filter no handler claims stops the whole read with
                        // NotSupportedException before the query runs.
                        if(handler == null)
                            throw new NotSupportedException($"Parameter extension {ext.Key} not supported.");
                        handler();
                    }
                }

                return getter();
            }
            finally
            {
                cleanupTasks?.ForEach(t => t?.Invoke());
            }
        }

        internal Action GetExtendedFilteringHandler(List<string> parameterPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
        {
            // An empty path has no root and is treated as unsupported.
            if(parameterPath.Count==0)
                return null;

            return GetExtendedFilteringHandler(parameterPath[0], parameterPath.Skip(1).ToList(), filterValue, filters, parameters, additionalJoins, cleanupTasks);
        }


        /// <summary>
        /// Receives the first path part and the rest; returns null for any root it does not handle,
        /// which in this class is every root.
        /// </summary>
        internal virtual Action GetExtendedFilteringHandler(string parameterRoot, List<string> parameterResidualPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
        {
            return null;
        }

        #endregion



        #region Core Query Methods

        protected static DbParameter GetDbParameter(string parameterName, SqlDbType sqlType, object value)
        {
            return DalFactory.GetDbParameter(parameterName, sqlType, value);
        }

        protected List<T_GET> Get(string dbQuery)
        {
            return Get(dbQuery, null);
        }

        protected virtual List<T_GET> Get(string dbQuery, List<DbParameter> parameters, Action<DbDataReader> additionalExtract = null)
        {
            return Get(dbQuery, parameters, additionalExtract, null);
        }

        protected List<T_GET> Get(string dbQuery, List<DbParameter> parameters, Action<DbDataReader> additionalExtract, Action<DbDataReader, List<T_GET>> postReadAction)
        {
            try
            {
                using (DbCommand command = DalFactory.GetDbCommand(dbQuery, mDbConnection))
                {
                    parameters?.ForEach(p => command.Parameters.Add(p));

                    using (DbDataReader dr = command.ExecuteReader())
                    {
                        var results = new List<T_GET>();
                        T_GET lastItem = null;
                        // lastItem is handed back on each row so an override of
                        // ExtractFromDataReader can add the row to the previous item instead of
                        // creating a new one.
                        while (dr.Read())
                        {
                            try
                            {
                                lastItem = ExtractFromDataReader(dr, results, lastItem);
                                additionalExtract?.Invoke(dr);
                            }
                            catch
                            {
                                // The failing row is logged before rethrowing; the outer catch
                                // then also logs the query text.
                                Common.Log.Write(Common.Log.Type.ERROR, DataExtractionHelper.LogInfo(dr));
                                throw;
                            }
                        }

                        // Runs once after all rows, while the reader is still open.
                        postReadAction?.Invoke(dr, results);

                        return results;
                    }
                }
            }
            catch
            {
                Common.Log.Write(Common.Log.Type.DEBUG, "Failed DB CMD: " + dbQuery);
                throw;
            }
        }

        protected List<T_GET> Get(string dbQueryPaging, List<DbParameter> parameters, int offset, int limit, out int count)
        {
            // Paging SQL uses OFFSET ... FETCH, so SQLite is refused outright.
            if (DalFactory.SQLEngine == DalFactory.SQLEngineType.SQLite)
                throw new NotSupportedException();

            if (parameters == null)
                parameters = new List<DbParameter>();

            // When a list is passed, the caller's own list gains @offset and @limit.
            parameters.Add(DalFactory.GetDbParameter("@offset", SqlDbType.Int, offset));
            // A limit of 0 still fetches one row so TotalRows can be read; that row is dropped at
            // the return.
            parameters.Add(DalFactory.GetDbParameter("@limit", SqlDbType.Int, Math.Max(1, limit)));

            int? totalRows = null;
            var results = Get(dbQueryPaging, parameters, dr =>
            {
                // TotalRows is the same on every row, so only the first one is read.
                if (totalRows == null)
                {
                    totalRows = Convert.ToInt32(dr["TotalRows"]);
                }

            });

            // No rows came back, e.g. offset 50 on a 20-item result, so the query runs again at
            // offset 0, limit 1 just to read TotalRows.
            if (totalRows == null)
            {
                // Works on clones so the caller's parameters keep their values; every parameter
                // must implement ICloneable or the cast throws.
                var parametersFallback = parameters.Cast<ICloneable>().Select(p => p.Clone() as DbParameter).ToList();
                parametersFallback.First(p => p.ParameterName== "@offset").Value = 0;
                parametersFallback.First(p => p.ParameterName == "@limit").Value = 1;
                Get(dbQueryPaging, parametersFallback, dr =>
                {
                    if (totalRows == null)
                    {
                        totalRows = Convert.ToInt32(dr["TotalRows"]);
                    }
                });
            }

            // Stays 0 when even the fallback finds no rows.
            count = totalRows ?? 0;

            // With limit 0 the count is still reported but the list is empty.
            return limit == 0 ? new List<T_GET>(0) : results;

        }
        #endregion
        


        #region Get By Multiple Filters

        public List<T_GET> GetAll()
        {
            // Unpaged: returns every row that passes Filter_AllQueries, in default order.
            string query = GetDbQuery((List<string>)null);

            return Get(query, null);
        }

        public List<T_GET> GetAll(int offset, int limit, out int count)
        {
            return GetAll(offset, limit, out count, (string)null, null, null, null);
        }

        protected virtual List<T_GET> GetAll(int offset, int limit, out int count, string orderByOverride = null, List<string> filters = null, string additionalJoins = null, List<DbParameter> parameters = null)
        {
            var (query, orderBy) = GetDbQuerySplitOrderBy(filters, additionalJoins);
            // Multi-row items take the key-based paging query so one item's rows stay together;
            // orderByOverride is passed apart there because it also ranks keys inside ROW_NUMBER.
            string pagingQuery = SingleItemRequiresMutipleReads
                ? GetPagingQuery_MultiRowItemRead(query, orderBy, PrimaryKey, orderByOverride)
                : GetPagingDbQuery_SingleRowItemRead(query, orderByOverride ?? orderBy);

            return Get(pagingQuery, parameters, offset, limit, out count);

        }

        protected List<T_GET> GetAll(int offset, int limit, out int count, List<string> additionalJoins, string orderByOverride = null, List<string> filters = null, List<DbParameter> parameters = null)
        {
            


            // additionalJoins must not be null; its entries are joined with newlines into one
            // block.
            return GetAll(offset, limit, out count, orderByOverride, filters, string.Join(Environment.NewLine, additionalJoins), parameters);
        }

        /// <summary>
        /// Returns the count in a tuple, the shape ExtendedFilteringWrapper's getter expects.
        /// </summary>
        protected (List<T_GET>,int) GetAll(int offset, int limit, List<string> additionalJoins, string orderByOverride = null, List<string> filters = null, List<DbParameter> parameters = null)
        {
            var results = GetAll(offset, limit, out var count, additionalJoins, orderByOverride, filters, parameters);
            return (results, count);
        }
        #endregion
        

        #region Get By Primary Key

        public T_GET GetByPrimaryKey(T_PK key)
        {
            string query = GetByPrimaryKeyDbQuery(key, out var parameters);
            var items = Get(query, parameters);
            // Returns the first extracted item, or null when nothing matched.
            return items.Count == 0 ? null : items.First();
        }

        public DbCache<T_GET, T_PK> GetPrimaryKeyCache()
        {
            return new DbCache<T_GET, T_PK>(id => GetByPrimaryKey(id));
        }

        public List<T_GET> FilterByPrimaryKeys(IEnumerable<T_PK> keys)
        {
            // One query per key; keys with no row are dropped, and repeated keys give repeated
            // items.
            return keys.Select(key => GetByPrimaryKey(key)).Where(t => t != null).ToList();
        }
        #endregion
        

        #region Get By Alternate Key

        protected List<T_GET> FilterByAlternate(string columnName, int filterBy, string tableNameOverride=null)
        {
            // tableNameOverride replaces this getter's alias, letting the filter target another
            // alias in the query, such as a joined getter's.
            string tableAlias = tableNameOverride ?? Alias;
            string filter = $"{tableAlias}.{columnName} = @filterBy";
            var parameters = new List<DbParameter> {DalFactory.GetDbParameter("@filterBy", SqlDbType.Int, filterBy)};

            // Filter_AllQueries still applies, ahead of this filter.
            return Get(GetDbQuery(filter), parameters);
        }

        protected T_GET GetByAlternate(string columnName, int target)
        {
            var items = FilterByAlternate(columnName, target);
            return items.Count == 0 ? null : items.First();
        }

        #endregion


        #region Empty Table Check

        public bool IsTableEmpty()
        {
            // Queries the bare table name, with no alias, joins or Filter_AllQueries; the SQL
            // yields IsEmpty 1 when no row exists and 0 otherwise.
            using (DbCommand cmd = DalFactory.GetDbCommand($"SELECT CASE WHEN EXISTS(SELECT 1 FROM {Table}) THEN 0 ELSE 1 END AS IsEmpty;", mDbConnection))
            {
                return DalFactory.CheckIfCommandReturnsNonZero(cmd);
            }
        }

        #endregion
        #endregion


        #region Extract from DB

        /// <summary>
        /// When overridden to true, GetAll pages by primary key instead of by row.
        /// </summary>
        protected virtual bool SingleItemRequiresMutipleReads => false;

        /// <summary>
        /// Returns a single instance of the object in the results, either the last object added if less items are added to the results, or a new one
        /// </summary>
        public virtual T_GET ExtractFromDataReader(DbDataReader dr, List<T_GET> items, T_GET lastItem)
        {
            //This must be overridden by objects that do not read one row at a time
            var newItem = ExtractFromDataReader(dr);
            // Default: one item per row and lastItem is ignored; the returned value becomes
            // lastItem for the next row.
            items.Add(newItem);
            return newItem;
        }


        protected int? ReadNullableInt(DbDataReader dr, string name)
        {
            // Columns are read by Alias_name, matching the "AS Alias_Col" names from SelectsGet;
            // DBNull maps to null.
            return Convert.IsDBNull(dr[Alias + "_" + name]) ? (int?)null : Convert.ToInt32(dr[Alias + "_" + name]);
        }

        /// <summary>
        /// In the readers without null handling, a DBNull value makes Convert throw.
        /// </summary>
        protected int ReadInt(DbDataReader dr, string name)
        {
            return Convert.ToInt32(dr[Alias + "_" + name]);
        }

        protected ulong ReadULong(DbDataReader dr, string name)
        {
            return Convert.ToUInt64(dr[Alias + "_" + name]);
        }

        protected string ReadString(DbDataReader dr, string name)
        {
            return Convert.IsDBNull(dr[Alias + "_" + name]) ? null : Convert.ToString(dr[Alias + "_" + name]);
        }

        protected DateTime ReadDateTime(DbDataReader dr, string name)
        {
            return Convert.ToDateTime(dr[Alias + "_" + name]);
        }

        protected DateTime? ReadNullableDateTime(DbDataReader dr, string name)
        {
            return Convert.IsDBNull(dr[Alias + "_" + name]) ? (DateTime?)null : Convert.ToDateTime(dr[Alias + "_" + name]);
        }

        protected bool ReadBoolean(DbDataReader dr, string name)
        {
            return Convert.ToBoolean(dr[Alias + "_" + name]);
        }

        protected bool ReadNullableBooleanAsBoolean(DbDataReader dr, string name)
        {
            // DBNull reads as false.
            return (!Convert.IsDBNull(dr[Alias + "_" + name]) && Convert.ToBoolean(dr[Alias + "_" + name]));
        }

        protected decimal ReadDecimal(DbDataReader dr, string name)
        {
            return Convert.ToDecimal(dr[Alias + "_" + name]);
        }

        protected decimal? ReadNullableDecimal(DbDataReader dr, string name)
        {
            return Convert.IsDBNull(dr[Alias + "_" + name]) ? (decimal?)null : Convert.ToDecimal(dr[Alias + "_" + name]);
        }

        protected WcfNameId ReadNameId(DbDataReader dr, string name_Id, string name_DisplayName)
        {
            var id = ReadNullableInt(dr, name_Id);
            // A null id yields no object; the display name may still be null.
            return id == null ? null : new WcfNameId(id.Value, ReadString(dr, name_DisplayName));
        }

        protected double ReadDouble(DbDataReader dr, string name)
        {
            return Convert.ToDouble(dr[Alias + "_" + name]);
        }
        #endregion
    }
}
