/*
 * Reads and writes the IssuedTools table, which holds one row per tool keyed by ToolID. Writes go
 * through Values, which lists every column except the key: Add prepends ToolID, and Update uses
 * ToolID to find the row, while the bulk Add spells out the same columns itself. Reads pass a
 * join-and-where fragment to Get, which prefixes the fixed column list and maps each row through
 * Extract. The two past-due queries compare issue times with a due time and with the PastDue rows
 * in ToolStatus, giving the tools whose status should be set or cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The IssuedTools table: one row per issued tool, keyed by ToolID.
    /// </summary>
    public class IssuedToolDb : IDbUpdaterFull<WcfIssuedTool>, IDbUpdaterBulk<WcfIssuedTool>, IDbDeleteById
    {
        /// <summary>
        /// Every column is qualified with the alias it, so fragments passed to Get must keep that
        /// alias; they may join other tables, but only these columns are returned.
        /// </summary>
        private const string SelectColumns = "it.ToolID, it.LoggingToolID, it.EmployeeID, it.LocationID, it.GenericID, it.WorkOrder, it.IssuedTime, it.InTransit, it.Quantity, it.IssueBehavior";
        private readonly DbConnection mDbConnection;

        public IssuedToolDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// LocationID and GenericID may be NULL and then become null; IssueBehavior is stored as
        /// its integer value and cast back.
        /// </summary>
        private static WcfIssuedTool Extract(DbDataReader reader)
        {
            return new WcfIssuedTool
            {
                ToolId = Convert.ToInt32(reader["ToolID"]),
                LoggingToolId = Convert.ToInt32(reader["LoggingToolID"]),
                EmployeeId = Convert.ToInt32(reader["EmployeeID"]),
                LocationId = NullableInt(reader, "LocationID"),
                GenericId = NullableInt(reader, "GenericID"),
                WorkOrder = DbCommandHelper.String(reader, "WorkOrder"),
                IssuedTime = Convert.ToDateTime(reader["IssuedTime"]),
                InTransit = Convert.ToBoolean(reader["InTransit"]),
                Quantity = Convert.ToDecimal(reader["Quantity"]),
                IssueBehavior = (IssueBehavior)Convert.ToInt32(reader["IssueBehavior"])
            };
        }

        private List<WcfIssuedTool> Get(string joinsAndWhere, params DbParameter[] parameters)
        {
            return Read(mDbConnection, $"SELECT {SelectColumns} FROM IssuedTools it {joinsAndWhere}", Extract, parameters);
        }

        /// <summary>
        /// ToolID is left out so that the same list serves as the SET part of Update and, with
        /// ToolID prepended, as the columns of Add.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfIssuedTool item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("LoggingToolID", SqlDbType.Int, item.LoggingToolId),
                ("EmployeeID", SqlDbType.Int, item.EmployeeId),
                ("LocationID", SqlDbType.Int, item.LocationId),
                ("GenericID", SqlDbType.Int, item.GenericId),
                ("WorkOrder", SqlDbType.NVarChar, item.WorkOrder),
                ("IssuedTime", SqlDbType.DateTime, item.IssuedTime),
                ("InTransit", SqlDbType.Bit, item.InTransit),
                ("Quantity", SqlDbType.Decimal, item.Quantity),
                ("IssueBehavior", SqlDbType.Int, (int)item.IssueBehavior)
            };
        }

        public void Add(WcfIssuedTool item)
        {
            Insert(mDbConnection, "IssuedTools", new[] { ("ToolID", SqlDbType.Int, (object)item.ToolId) }.Concat(Values(item)).ToArray());
        }

        public void Add(List<WcfIssuedTool> items)
        {
            // The names and types in the column list are matched by position with the values in
            // each object array, so a column added to one must be added to the other in the same
            // place.
            BulkInsert(mDbConnection, "IssuedTools", items,
                new[] { ("ToolID", typeof(int)), ("LoggingToolID", typeof(int)), ("EmployeeID", typeof(int)), ("LocationID", typeof(int)), ("GenericID", typeof(int)),
                        ("WorkOrder", typeof(string)), ("IssuedTime", typeof(DateTime)), ("InTransit", typeof(bool)), ("Quantity", typeof(decimal)), ("IssueBehavior", typeof(int)) },
                i => new object[] { i.ToolId, i.LoggingToolId, i.EmployeeId, i.LocationId, i.GenericId, i.WorkOrder, i.IssuedTime, i.InTransit, i.Quantity, (int)i.IssueBehavior });
        }

        public void Update(WcfIssuedTool item)
        {
            DbCommandHelper.Update(mDbConnection, "IssuedTools", ("ToolID", SqlDbType.Int, item.ToolId), Values(item));
        }

        public void Delete(int toolId)
        {
            DbCommandHelper.Delete(mDbConnection, "IssuedTools", "ToolID", toolId);
        }

        /// <summary>
        /// Removes the issue rows of every tool whose Tools row has Deactivated = 1, whoever the
        /// tool is issued to.
        /// </summary>
        public void DeleteAllAssignedToDeactivatedTools()
        {
            Execute(mDbConnection, "DELETE FROM IssuedTools WHERE ToolID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }

        public WcfIssuedTool GetById(int toolId)
        {
            // Null when the tool has no issue row.
            return Get("WHERE it.ToolID = @toolId", Param("@toolId", SqlDbType.Int, toolId)).FirstOrDefault();
        }

        /// <summary>
        /// Rows for the tool itself and rows logged under it (kit children issued with it).
        /// </summary>
        public List<WcfIssuedTool> GetByIdOrLoggingId(int id)
        {
            return Get("WHERE it.ToolID = @id OR it.LoggingToolID = @id", Param("@id", SqlDbType.Int, id));
        }

        public List<WcfIssuedTool> GetListOfAll()
        {
            // An empty fragment leaves the query with no join or filter.
            return Get(string.Empty);
        }

        /// <summary>
        /// Issued tools whose tool belongs to the device location.
        /// </summary>
        public List<WcfIssuedTool> GetListOfAllForDevice(int deviceLocationId)
        {
            // The inner join drops issue rows whose tool has no Tools row, as well as rows for
            // tools at other device locations.
            return Get("INNER JOIN Tools t ON t.ID = it.ToolID WHERE t.DeviceLocationID = @deviceLocationId",
                Param("@deviceLocationId", SqlDbType.Int, deviceLocationId));
        }

        /// <summary>
        /// Tools issued before the due time that do not yet carry the past due status.
        /// </summary>
        public List<WcfIssuedTool> GetListOfIssuedToolsNeedingPastDueStatusSet(DateTime dueDateTime)
        {
            // The comparison is strict, so a tool issued exactly at the due time is not included,
            // and a tool already holding a PastDue status row is skipped whatever its issue time.
            return Get(@"WHERE it.IssuedTime < @due
AND NOT EXISTS (SELECT 1 FROM ToolStatus ts WHERE ts.ToolID = it.ToolID AND ts.StatusID = @pastDue)",
                Param("@due", SqlDbType.DateTime, dueDateTime), Param("@pastDue", SqlDbType.Int, (int)ToolStatuses.PastDue));
        }

        /// <summary>
        /// Tools carrying the past due status that are no longer issued since before the due time.
        /// </summary>
        public List<int> GetToolIdsNeedingPastDueStatusCleared(DateTime dueDateTime)
        {
            // Example: with a due time of 10:00, a PastDue tool that has been returned (no issue
            // row) or reissued at 11:00 is listed, while one still issued since 09:00 is not.
            return ReadInts(mDbConnection, @"SELECT ts.ToolID FROM ToolStatus ts WHERE ts.StatusID = @pastDue
AND NOT EXISTS (SELECT 1 FROM IssuedTools it WHERE it.ToolID = ts.ToolID AND it.IssuedTime < @due)",
                Param("@due", SqlDbType.DateTime, dueDateTime), Param("@pastDue", SqlDbType.Int, (int)ToolStatuses.PastDue));
        }
    }
}
