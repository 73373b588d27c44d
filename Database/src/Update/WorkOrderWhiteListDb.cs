/*
 * Keeps a whitelist of work order names as single-column rows in WorkOrderWhiteList, running one
 * command per call on the given connection. Names can be added one at a time or in bulk, and
 * removed one name at a time or all at once. GetIfExists looks up one name and GetListOfAll
 * returns them all. Nothing here checks for duplicates or blank names before writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using ToolControlSystem.Interfaces;

namespace Database.Update
{
    public class WorkOrderWhiteListDb : IDbUpdater<string>, IDbUpdaterBulk<string>, IDbDelete<string>
    {
        private readonly DbConnection mDbConnection;

        public WorkOrderWhiteListDb(DbConnection dbConnection)
        {
            this.mDbConnection = dbConnection;
        }

        public void Add(string item)
        {
            using (DbCommand comm = DalFactory.GetDbCommand(@"INSERT INTO WorkOrderWhiteList (Name)
            VALUES (@name);
            ",
                mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, item));
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each name becomes one row of a one-column table; an empty list sends an empty table.
        /// </summary>
        public void Add(List<string> itemList)
        {
            using (DataTable bulk = new DataTable())
            {
                bulk.Columns.Add("Name", typeof(string));

                for (int i = 0; i < itemList.Count; i++)
                {
                    bulk.Rows.Add(new object[] { itemList[i] });
                }

                DalFactory.BulkInsert(mDbConnection, "WorkOrderWhiteList", bulk);
            }
        }

        public void DeleteAll()
        {
            using (DbCommand comm = DalFactory.GetDbCommand("DELETE FROM WorkOrderWhiteList",
                mDbConnection))
            {
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes every row with that name, so duplicate entries disappear together.
        /// </summary>
        public void Delete(string item)
        {
            using (DbCommand comm = DalFactory.GetDbCommand("DELETE FROM WorkOrderWhiteList WHERE Name = @targetName",
                mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@targetName", SqlDbType.NVarChar, item));
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the stored Name of the first matching row, or null when none matches. Matching
        /// follows the database column's comparison rules, so the returned text comes from the
        /// table, not from the argument.
        /// </summary>
        public string GetIfExists(string item)
        {
            using (DbCommand comm = DalFactory.GetDbCommand("SELECT Name FROM WorkOrderWhiteList WHERE Name = @targetName",
                mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@targetName", SqlDbType.NVarChar, item));
                using (DbDataReader dr = comm.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return Convert.ToString(dr[0]);
                    }
                }
            }

            return null;
        }

        public List<string> GetListOfAll()
        {
            using (DbCommand comm = DalFactory.GetDbCommand("SELECT Name FROM WorkOrderWhiteList", mDbConnection))
            using (DbDataReader dr = comm.ExecuteReader())
            {
                List<string> returnList = new List<string>();
                while (dr.Read())
                {
                    // A NULL Name comes back as an empty string through Convert.ToString.
                    returnList.Add(Convert.ToString(dr[0]));
                }
                return returnList;
            }
        }
    }
}
