using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Retrieves a WcfIssuedToolDisplay object to display on the issued tool list,
    /// this is strictly a readonly data object and does not match a particular generic database table.
    /// </summary>
    public class WcfIssuedToolDisplayGetter : AbstractGetter<WcfIssuedToolDisplay>
    {
        // Issued Tools
        public WcfIssuedToolGetter WcfIssuedToolGetter;
        private WcfEmployeeGetter mWcfEmployeeGetter;
        private WcfLocationGetter mWcfLocationGetter;
        private WcfLocationGenericGetter mWcfLocationGenericGetter;

        /// <summary>
        /// We do not need column names, because this Getter is for a readonly purpose and does not point to a real
        /// database table, it was required to be inherited.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>();

        /// <summary>
        /// Initializes the issued tool display getter object with the database connection.
        /// </summary>
        /// <param name="dbConnection"></param>
        public WcfIssuedToolDisplayGetter(DbConnection dbConnection, string inheritedAlias, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        #region query builder

        /// <summary>
        /// Gets the table name for this getter.
        /// </summary>
        public override string Table { get { return WcfIssuedToolGetter.Table; } }

        /// <summary>
        /// Gets the local alias of this getter.
        /// </summary>
        protected override string LocalAlias { get { return "itd"; } }

        /// <summary>
        /// Returns the Table and Alias required for a nested from clause.
        /// </summary>
        protected override string TableWithAlias { get { return Table + " AS " + WcfIssuedToolGetter.Alias; } }

        /// <summary>
        /// Gets the JOIN clause used with the parent object.
        /// </summary>
        public override string LeftJoin { get { return WcfIssuedToolGetter.LeftJoin; } }

        /// <summary>
        /// Gets the WcfIssuedToolGetter's primary key.
        /// </summary>
        internal override string PrimaryKey { get { return WcfIssuedToolGetter.PrimaryKey; } }

        /// <summary>
        /// Returns the filtering string to get an object with the provided primary key.
        /// </summary>
        /// <param name="key">The primary key used in the filtering string</param>
        /// <returns></returns>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            // Key, table, max id and next id all delegate to the issued tool getter, because this
            // display type has no table of its own.
            return WcfIssuedToolGetter.GetPrimaryKeyFilters(key);
        }

        /// <summary>
        /// Returns the maximum Id from the database.
        /// </summary>
        /// <returns></returns>
        public override int GetMaxId()
        {
            return WcfIssuedToolGetter.GetMaxId();
        }

        /// <summary>
        /// Returns the next available id based off of the local database.
        /// </summary>
        /// <returns></returns>
        public override int GetNextAvailableLocalId()
        {
            return WcfIssuedToolGetter.GetNextAvailableLocalId();
        }

        /// <summary>
        /// Returns a listing of data getters that are join against this.
        /// </summary>
        /// <returns></returns>
        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // The issued tool getter must be created first, since the employee, location and
            // sub-location joins are built from its alias.
            WcfIssuedToolGetter = new WcfIssuedToolGetter(mDbConnection, Alias);
            mWcfEmployeeGetter = new WcfEmployeeGetter(mDbConnection, Alias, leftJoinToParent: "ID = " + WcfIssuedToolGetter.Alias + ".EmployeeID");
            mWcfLocationGetter = new WcfLocationGetter(mDbConnection, Alias, leftJoinToParent: "Id = " + WcfIssuedToolGetter.Alias + ".LocationID");
            mWcfLocationGenericGetter = new WcfLocationGenericGetter(mDbConnection, Alias, leftJoinToParent: "ID = " + WcfIssuedToolGetter.Alias + ".GenericID");

            return new List<IQueryBuilder>()
            {
                WcfIssuedToolGetter,
                mWcfEmployeeGetter,
                mWcfLocationGetter,
                mWcfLocationGenericGetter
            };
        }

        /// <summary>
        /// Left join from tools, so tools with no issued row still appear with null issued columns;
        /// GetIsIssuedFilterString relies on this.
        /// </summary>
        public BasicQueryBuilder GetIssuedToolQueryBuilderForFiltering(WcfToolGetter toolGetter)
        {
            return new BasicQueryBuilder("LEFT JOIN " + WcfIssuedToolGetter.Table + " AS " + WcfIssuedToolGetter.Alias + " ON "
                + toolGetter.Alias + ".ID = " + WcfIssuedToolGetter.Alias + ".ToolID");
        }

        /// <summary>
        /// Returning null means this getter does not handle the filter. Otherwise the returned
        /// action adds its filter and parameter when it runs.
        /// </summary>
        internal override Action GetExtendedFilteringHandler(string parameterRoot, List<string> parameterResidualPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
        {
            switch (parameterRoot)
            {
                // "employee.id" and "employeeid" are two spellings of the same filter.
                case "employee" when parameterResidualPath.Count == 1 && parameterResidualPath[0] == "id":
                case "employeeid" when parameterResidualPath.Count == 0:
                    return () =>
                    {
                        filters.Add(WcfIssuedToolGetter.Alias + ".EmployeeID = @" + WcfIssuedToolGetter.Alias + "_employeeId");
                        parameters.Add(GetDbParameter("@" + WcfIssuedToolGetter.Alias + "_employeeId", SqlDbType.Int, filterValue));
                    };
                // This case must come before the unguarded workorder_search case, because the
                // first matching case wins.
                case "workorder_search" when parameterResidualPath.Count > 0:
                    return null; //we cannot use these filter groups if there is a residual path
                case "workorder_search":
                    return () =>
                    {
                        // The value is passed to LIKE unchanged, so any wildcards have to be in
                        // filterValue itself.
                        filters.Add(WcfIssuedToolGetter.Alias + ".WorkOrder LIKE @" + WcfIssuedToolGetter.Alias + "_workorder_search");
                        parameters.Add(GetDbParameter("@" + WcfIssuedToolGetter.Alias + "_workorder_search", SqlDbType.NVarChar, filterValue));
                    };
                default:
                    return null; //the filter values are not handled
            }
        }

        /// <summary>
        /// Returns a filtering string to determine if a tool is issued or unissued within a issued tool joined query.
        /// </summary>
        /// <param name="isIssued"></param>
        /// <returns></returns>
        public string GetIsIssuedFilterString(bool isIssued)
        {
            // ToolID is null only when the left join found no issued row.
            var nullCheck = isIssued ? "IS NOT NULL" : "IS NULL";
            return WcfIssuedToolGetter.Alias + ".ToolID " + nullCheck;
        }

        #endregion

        #region extraction

        /// <summary>
        /// Builds an issued tool display object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public override WcfIssuedToolDisplay ExtractFromDataReader(DbDataReader dr)
        {
            //use the base getter to build our underlying objects
            var issuedTool = WcfIssuedToolGetter.ExtractFromDataReader(dr);
            // A row with no issued tool produces no display object, even if other joined columns
            // are present.
            if (issuedTool == null) { return null; }

            //build and populate our return object
            return new WcfIssuedToolDisplay()
            {
                IssuedTool = issuedTool,

                //join in the other objects
                Employee = mWcfEmployeeGetter.ExtractFromDataReader(dr),
                Location = mWcfLocationGetter.ExtractFromDataReader(dr),
                SubLocation = mWcfLocationGenericGetter.ExtractFromDataReader(dr)
            };
        }

        #endregion
    }
}
