/*
 * Keeps each employee's token times in EmployeeTokens and reads them back with the employee's
 * display name. Values holds the three BigInt times that Add and Update share. Add prepends
 * EmployeeId, and Update uses it as the key. Both readers use the SelectAll query and Extract, so
 * they return the same shape.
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
    /// EmployeeTokens: the API token times of each employee, keyed by EmployeeId.
    /// </summary>
    public class EmployeeTokensDb : IDbUpdaterFull<WcfEmployeeToken>, IDbDeleteById
    {
        /// <summary>
        /// The LEFT JOIN keeps token rows whose employee row is missing; their DisplayName is then
        /// null.
        /// </summary>
        private const string SelectAll = @"SELECT et.EmployeeId, et.IssuedAt, et.NotBefore, et.Expires, e.DisplayName
FROM EmployeeTokens et LEFT JOIN Employees e ON e.ID = et.EmployeeId";
        private readonly DbConnection mDbConnection;

        public EmployeeTokensDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        private static WcfEmployeeToken Extract(DbDataReader r)
        {
            // Convert.ToInt64 matches the BigInt columns written through Values.
            return new WcfEmployeeToken(Convert.ToInt32(r["EmployeeId"]), Convert.ToInt64(r["IssuedAt"]), Convert.ToInt64(r["NotBefore"]), Convert.ToInt64(r["Expires"]))
            {
                EmployeeName = DbCommandHelper.String(r, "DisplayName")
            };
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfEmployeeToken item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("IssuedAt", SqlDbType.BigInt, item.IssuedAt), ("NotBefore", SqlDbType.BigInt, item.NotBefore), ("Expires", SqlDbType.BigInt, item.Expires)
            };
        }

        public void Add(WcfEmployeeToken item)
        {
            // The cast to object lets the EmployeeId tuple share a type with the Values tuples for
            // Concat.
            Insert(mDbConnection, "EmployeeTokens", new[] { ("EmployeeId", SqlDbType.Int, (object)item.EmployeeId) }.Concat(Values(item)).ToArray());
        }

        public void Update(WcfEmployeeToken item)
        {
            DbCommandHelper.Update(mDbConnection, "EmployeeTokens", ("EmployeeId", SqlDbType.Int, item.EmployeeId), Values(item));
        }

        public void Delete(int employeeId)
        {
            DbCommandHelper.Delete(mDbConnection, "EmployeeTokens", "EmployeeId", employeeId);
        }

        public WcfEmployeeToken GetByEmployeeId(int employeeId)
        {
            // FirstOrDefault gives null when the employee has no token row.
            return Read(mDbConnection, SelectAll + " WHERE et.EmployeeId = @employeeId", Extract, Param("@employeeId", SqlDbType.Int, employeeId)).FirstOrDefault();
        }

        public List<WcfEmployeeToken> GetListOfAll()
        {
            // Returns one entry per token row, including rows whose employee is missing.
            return Read(mDbConnection, SelectAll, Extract);
        }
    }
}
