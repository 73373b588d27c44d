/*
 * Keeps the list of domain strings in UserDomains, running one statement per call on the given
 * connection. UpdateToNewList replaces the whole list by deleting every row and then adding each
 * new domain one at a time through Add. Delete ignores blank input, and GetListOfAll reads back
 * the Domain column of every row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

namespace Database.Update
{
    public class UserDomainsDb
    {
        private readonly DbConnection mDbConnection;

        public UserDomainsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }


        /// <summary>
        /// The delete runs before any insert, so an empty newList leaves the table empty, and
        /// duplicates in newList are inserted as given.
        /// </summary>
        public void UpdateToNewList(IEnumerable<string> newList)
        {
            using (DbCommand comm = DalFactory.GetDbCommand("DELETE FROM UserDomains",
                mDbConnection))
            {
                comm.ExecuteNonQuery();
            }

            foreach (string domain in newList)
            {
                Add(domain);
            }
        }

        public void Add(string userDomain)
        {
            using (DbCommand comm = DalFactory.GetDbCommand(@"INSERT INTO UserDomains (Domain)
            VALUES (@domainName);
            ",
                mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@domainName", SqlDbType.NVarChar, userDomain));
                comm.ExecuteNonQuery();
            }
        }

        public void Delete(string userDomain)
        {
            // Null, empty or whitespace-only names return at once without a query; Add has no such
            // check.
            if (string.IsNullOrWhiteSpace(userDomain))
            {
                return;
            }

            using (DbCommand comm = DalFactory.GetDbCommand("DELETE FROM UserDomains WHERE Domain = @domainName",
                mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@domainName", SqlDbType.NVarChar, userDomain));
                comm.ExecuteNonQuery();
            }
        }

        public List<string> GetListOfAll()
        {
            using (DbCommand comm = DalFactory.GetDbCommand("SELECT * FROM UserDomains", mDbConnection))
            using (DbDataReader dr = comm.ExecuteReader())
            {
                List<string> returnList = new List<string>();
                while (dr.Read())
                {
                    // Convert.ToString turns a NULL Domain into an empty string rather than null.
                    returnList.Add(Convert.ToString(dr["Domain"]));
                }
                return returnList;
            }
        }
    }
}
