/*
 * Writes the EmployeePins row of an employee, keyed by EmployeeId. The hash and salt are supplied
 * by the caller, and no hashing happens here. Add inserts the row, Update rewrites both values,
 * and Delete removes the row.
 */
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
    /// EmployeePins: the hash and salt of each employee's PIN, keyed by EmployeeId.
    /// </summary>
    public class EmployeePinsDb : IDbUpdaterFull<WcfEmployeePin>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        public EmployeePinsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfEmployeePin item)
        {
            Insert(mDbConnection, "EmployeePins", ("EmployeeId", SqlDbType.Int, item.EmployeeId), ("Hash", SqlDbType.NVarChar, item.Hash), ("Salt", SqlDbType.NVarChar, item.Salt));
        }

        public void Update(WcfEmployeePin item)
        {
            // Hash and salt are always written together, so the stored pair stays matched.
            DbCommandHelper.Update(mDbConnection, "EmployeePins", ("EmployeeId", SqlDbType.Int, item.EmployeeId),
                ("Hash", SqlDbType.NVarChar, item.Hash), ("Salt", SqlDbType.NVarChar, item.Salt));
        }

        public void Delete(int employeeId)
        {
            DbCommandHelper.Delete(mDbConnection, "EmployeePins", "EmployeeId", employeeId);
        }
    }
}
