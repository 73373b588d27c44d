using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads issued tool rows keyed by ToolID. ToolID is the key, so each tool has at most one
    /// issued row.
    /// </summary>
    public class WcfIssuedToolGetter : AbstractGetter<WcfIssuedTool>
    {
        /// <summary>
        /// The column names that will be selected.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>()
        {
            "ToolID", "LoggingToolID", "EmployeeID", "LocationID", "GenericID",
            "WorkOrder", "IssuedTime", "InTransit", "Quantity", "IssueBehavior"
        };

        /// <summary>
        /// Constructs a WcfIssuedToolGetter object by initializing the paramters to use with derived functions.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="inheritedAlias"></param>
        /// <param name="leftJoinToParent"></param>
        public WcfIssuedToolGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        #region query builder

        /// <summary>
        /// Gets the Table name within the Database.
        /// </summary>
        public override string Table { get { return "IssuedTools"; } }

        /// <summary>
        /// Gets the local alias used in the query.
        /// </summary>
        protected override string LocalAlias { get { return "it"; } }

        /// <summary>
        /// Gets the database table primary key with the alias.
        /// </summary>
        internal override string PrimaryKey { get { return Alias + "_ToolID"; } }

        /// <summary>
        /// Returns the filtering string to get an object with the provided primary key.
        /// </summary>
        /// <param name="key">The primary key used in the filtering string.</param>
        /// <returns></returns>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>()
            {
                new Tuple<string, DbParameter>(
                    Alias + ".ToolID = @targetId",
                    GetDbParameter("@targetId", SqlDbType.Int, key))
            };
        }

        /// <summary>
        /// Returns the maximum Id from the database.
        /// </summary>
        /// <returns></returns>
        public override int GetMaxId()
        {
            return GetMaxId("ToolID");
        }

        /// <summary>
        /// Returns the next available id based off of the local database.
        /// </summary>
        /// <returns></returns>
        public override int GetNextAvailableLocalId()
        {
            // IssuedTools ids are tool ids, so this getter never allocates a new local id.
            throw new NotSupportedException();
        }

        #endregion

        #region extraction

        /// <summary>
        /// Builds an issued tool object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public override WcfIssuedTool ExtractFromDataReader(DbDataReader dr)
        {
            //read the ID of the extracted issued tool
            var id = ReadNullableInt(dr, "ToolID");
            // A null ToolID means no issued row matched the left join, so no object is built.
            if (id == null) { return null; }

            // Build and Return the object
            return new WcfIssuedTool()
            {
                ToolId = id.Value,

                LoggingToolId = ReadInt(dr, "LoggingToolID"),
                EmployeeId = ReadInt(dr, "EmployeeID"),
                LocationId = ReadNullableInt(dr, "LocationID"),
                GenericId = ReadNullableInt(dr, "GenericID"),
                WorkOrder = ReadString(dr, "WorkOrder"),
                IssuedTime = ReadDateTime(dr, "IssuedTime"),
                InTransit = ReadBoolean(dr, "InTransit"),
                Quantity = ReadDecimal(dr, "Quantity"),
                IssueBehavior = (IssueBehavior)ReadInt(dr, "IssueBehavior")
            };
        }

        #endregion
    }
}
