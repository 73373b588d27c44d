/*
 * Reads and writes rows of the Sessions table, each identified by a location ID and a session ID,
 * over one connection given at construction. A single insert binds its parameters through
 * AddParameters. The list insert builds an in-memory table with the same four columns and hands it
 * to the bulk insert. Both readers map each row through ExtractFromDataReader.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Wcf;
using System.Data;

namespace Database.Update
{
    public class SessionDb
    {
        /// <summary>
        /// Every command in the class uses this connection. The class never opens or disposes it,
        /// so the caller owns its lifetime and open state.
        /// </summary>
        private readonly DbConnection mDbConnection;

        public SessionDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfSession item)
        {
            using (var command = DalFactory.GetDbCommand(@"INSERT INTO Sessions
            (
                LocationID,
                SessionID,
                SerialNumber,
                EndTimeString
            )
            VALUES
            (
                @locationID,
                @sessionID,
                @serialNumber,
                @endTimeString
            )", mDbConnection))
            {
                // AddParameters binds one value for each of the four placeholders in the INSERT
                // above.
                AddParameters(command, item);
                command.ExecuteNonQuery();
            }
        }
        public void Add(List<WcfSession> items)
        {
            using (DataTable dt = new DataTable())
            {
                // The column names and types follow the single-item INSERT, so the bulk path
                // stores the same four fields. An empty list still produces an empty table, and
                // that table is still passed to BulkInsert.
                dt.Columns.Add("LocationID", typeof(int));
                dt.Columns.Add("SessionID", typeof(int));
                dt.Columns.Add("SerialNumber", typeof(string));
                dt.Columns.Add("EndTimeString", typeof(string));

                for (int i = 0; i < items.Count; i++)
                {
                    dt.Rows.Add(items[i].LocationID,
                        items[i].SessionID,
                        items[i].SerialNumber,
                        items[i].EndTimeString);
                }
                DalFactory.BulkInsert(mDbConnection, @"Sessions", dt);
            }
        }
        private void AddParameters(DbCommand command, WcfSession item)
        {
            // The two identifiers are bound as Int and the two text fields as Char, in the same
            // order as the INSERT column list.
            command.Parameters.Add(DalFactory.GetDbParameter("@locationID", SqlDbType.Int, item.LocationID));
            command.Parameters.Add(DalFactory.GetDbParameter("@sessionID", SqlDbType.Int, item.SessionID));
            command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.Char, item.SerialNumber));
            command.Parameters.Add(DalFactory.GetDbParameter("@endTimeString", SqlDbType.Char, item.EndTimeString));

        }

        public List<WcfSession> GetListOfAll()
        {
            using (var command = DalFactory.GetDbCommand("SELECT * FROM Sessions", mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var sessions = new List<WcfSession>();
                // Each row read becomes one session. An empty table gives an empty list, not null.
                while (dr.Read())
                {
                    sessions.Add(ExtractFromDataReader(dr));
                }
                return sessions;
            }
        }
        public WcfSession GetFromIndex(int locationID, int sessionID)
        {
            using (var command = DalFactory.GetDbCommand(@"SELECT * FROM Sessions WHERE LocationID = @locationID AND SessionID = @sessionId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationID", SqlDbType.Int, locationID));
                command.Parameters.Add(DalFactory.GetDbParameter("@sessionID", SqlDbType.Int, sessionID));
                // Only the first matching row is mapped. When nothing matches the method returns
                // null, so callers must check for it.
                using (var dr = command.ExecuteReader())
                    return dr.Read() ? ExtractFromDataReader(dr) : null;
            }
        }

        private static WcfSession ExtractFromDataReader(DbDataReader dr)
        {
            // Each column goes through Convert. A DBNull in SerialNumber or EndTimeString comes
            // back as an empty string rather than null.
            return new WcfSession
            {
                LocationID = Convert.ToInt32(dr["LocationID"]),
                SessionID = Convert.ToInt32(dr["SessionID"]),
                SerialNumber = Convert.ToString(dr["SerialNumber"]),
                EndTimeString = Convert.ToString(dr["EndTimeString"])
            };
        }

    }
}
