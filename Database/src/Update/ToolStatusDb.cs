/*
 * Writes the statuses set on tools, one row per tool and status pair. Single and bulk adds write
 * the same six columns. Deletes match that pair, or clear all statuses of one tool or of
 * deactivated tools. AddForActiveDevices spreads one status over device tools in a single
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The statuses set on tools, one ToolStatus row per tool and status.
    /// </summary>
    public class ToolStatusDb : IDbUpdater<WcfToolStatus>, IDbUpdaterBulk<WcfToolStatus>, IDbDelete<WcfToolStatus>
    {
        private readonly DbConnection mDbConnection;

        public ToolStatusDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfToolStatus status)
        {
            // Every column is written from the status as given; nothing checks whether the tool
            // already has this status.
            Insert(mDbConnection, "ToolStatus",
                ("ToolID", SqlDbType.Int, status.ToolID),
                ("StatusID", SqlDbType.Int, status.StatusID),
                ("Info", SqlDbType.Int, status.Info),
                ("EmployeeID", SqlDbType.Int, status.EmployeeID),
                ("DateApplied", SqlDbType.DateTime, status.DateApplied),
                ("DataSerialized", SqlDbType.NVarChar, status.DataSerialized));
        }

        public void Add(List<WcfToolStatus> statuses)
        {
            // Names and projected values pair up by position, in the same order as the single Add.
            BulkInsert(mDbConnection, "ToolStatus", statuses,
                new[] { ("ToolID", typeof(int)), ("StatusID", typeof(int)), ("Info", typeof(int)), ("EmployeeID", typeof(int)), ("DateApplied", typeof(DateTime)), ("DataSerialized", typeof(string)) },
                s => new object[] { s.ToolID, s.StatusID, s.Info, s.EmployeeID, s.DateApplied, s.DataSerialized });
        }

        /// <summary>
        /// Gives the status (its ToolID is not used) to the tool of every device whose tool is
        /// active and does not have it yet.
        /// </summary>
        public void AddForActiveDevices(WcfToolStatus status)
        {
            // One INSERT ... SELECT makes a row for each device whose tool has Deactivated = 0,
            // all with the same status id, info, employee, date and data. NOT EXISTS skips tools
            // that already hold the status, so calling this again does not add rows for those
            // tools a second time.
            Execute(mDbConnection, @"INSERT INTO ToolStatus (ToolID, StatusID, Info, EmployeeID, DateApplied, DataSerialized)
SELECT d.ToolID, @statusId, @info, @employeeId, @dateApplied, @dataSerialized
FROM Devices d INNER JOIN Tools t ON t.ID = d.ToolID
WHERE t.Deactivated = 0 AND NOT EXISTS (SELECT 1 FROM ToolStatus ts WHERE ts.ToolID = d.ToolID AND ts.StatusID = @statusId)",
                Param("@statusId", SqlDbType.Int, status.StatusID),
                Param("@info", SqlDbType.Int, status.Info),
                Param("@employeeId", SqlDbType.Int, status.EmployeeID),
                Param("@dateApplied", SqlDbType.DateTime, status.DateApplied),
                Param("@dataSerialized", SqlDbType.NVarChar, status.DataSerialized));
        }

        public void Delete(WcfToolStatus status)
        {
            // Removes this one status from the tool; its other statuses stay.
            Execute(mDbConnection, "DELETE FROM ToolStatus WHERE ToolID = @toolId AND StatusID = @statusId",
                Param("@toolId", SqlDbType.Int, status.ToolID), Param("@statusId", SqlDbType.Int, status.StatusID));
        }

        public void DeleteAllForToolId(int toolId)
        {
            DbCommandHelper.Delete(mDbConnection, "ToolStatus", "ToolID", toolId);
        }

        public void DeleteAllAssignedToDeactivatedTools()
        {
            // Clears in one statement the statuses of every tool with Deactivated = 1.
            Execute(mDbConnection, "DELETE FROM ToolStatus WHERE ToolID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }
    }
}
