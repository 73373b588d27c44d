/*
 * Stores and looks up tag records, each found by its tag string and optionally linked to a tool,
 * location, master tool and tracking ID. When a link is null, the insert writes DBNull. Every
 * lookup maps rows back through ExtractFromDataReader, which turns DBNull into null. Delete and
 * GetByTag return early on blank tags, though each uses a different test.
 */
using System.Data.SqlClient;
using ToolControlSystem.Wcf;
using System.Data.Common;
using System.Collections.Generic;

namespace Database.Update
{
    public class TagDb
    {
        private readonly DbConnection mDbConnection;

        public TagDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfTag tag)
        {
            // The five placeholders are filled by AddParameters. Any link may be NULL, but the tag
            // string is bound as given.
            using (var command = DalFactory.GetDbCommand(@"INSERT INTO Tags
            (
                Tag,
                ToolID,
                LocationID,
                MasterToolID,
                TrackingID
            )
            VALUES
            (
                @tag,
                @toolId,
                @locationId,
                @masterToolID,
                @trackingID
            )", mDbConnection))
            {
                AddParameters(command, tag);
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameters(DbCommand command, WcfTag tag)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@tag", System.Data.SqlDbType.NVarChar, tag.Tag));
            // Each optional link is sent as DBNull when it is null, so that column stores NULL.
            command.Parameters.Add(DalFactory.GetDbParameter("@toolId", System.Data.SqlDbType.Int, tag.ToolId ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@locationId", System.Data.SqlDbType.Int, tag.LocationId ??(object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@masterToolID", System.Data.SqlDbType.Int, tag.MasterToolID ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@trackingID", System.Data.SqlDbType.Int, tag.TrackingID ?? (object)System.DBNull.Value));
        }

        public void Delete(string tag)
        {
            // A null or empty tag returns without a query. A whitespace-only tag still reaches the
            // DELETE, unlike in GetByTag.
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }
            using (var command = DalFactory.GetDbCommand(@"DELETE FROM Tags WHERE Tag = @tag", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@tag", System.Data.SqlDbType.NVarChar, tag));
                command.ExecuteNonQuery();
            }
        }

        public WcfTag GetByTag(string tag)
        {
            // A null, empty or whitespace-only tag returns null without touching the database.
            if (string.IsNullOrWhiteSpace(tag))
            {
                return null;
            }

            using (var command = DalFactory.GetDbCommand(@"SELECT * FROM Tags WHERE Tag = @tag", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@tag", System.Data.SqlDbType.NVarChar, tag));
                // Only the first matching row is mapped, and the result is null when no row
                // matches.
                using (var dr = command.ExecuteReader())
                    return dr.Read() ? ExtractFromDataReader(dr) : null;
            }
        }

        public WcfTag GetByTrackingId(int id)
        {
            // If several tags share a tracking ID, only the first row the database returns is
            // used.
            using (var command = DalFactory.GetDbCommand(@"SELECT * FROM Tags WHERE TrackingID = @id", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", System.Data.SqlDbType.Int, id));
                using (var dr = command.ExecuteReader())
                    return dr.Read() ? ExtractFromDataReader(dr) : null;
            }
        }

        public List<WcfTag> GetListOfAll()
        {
            // Returns an empty list when the table has no rows.
            using (var command = DalFactory.GetDbCommand("SELECT * FROM TAGS", mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var tags = new List<WcfTag>();
                while (dr.Read())
                {
                    tags.Add(ExtractFromDataReader(dr));
                }
                return tags;
            }
        }

        private static WcfTag ExtractFromDataReader(DbDataReader dr)
        {
            var tagId = System.Convert.ToString(dr["Tag"]);
            // Each link column is checked for DBNull before conversion, so a NULL becomes a null
            // int? instead of an exception from Convert.ToInt32.
            int? toolId = (!System.Convert.IsDBNull(dr["ToolID"])) ? (int?)System.Convert.ToInt32(dr["ToolID"]) : null;
            int? locationId = (!System.Convert.IsDBNull(dr["LocationID"])) ? (int?)System.Convert.ToInt32(dr["LocationID"]) : null;
            int? masterToolId = (!System.Convert.IsDBNull(dr["MasterToolID"])) ? (int?)System.Convert.ToInt32(dr["MasterToolID"]) : null;
            int? trackingId = (!System.Convert.IsDBNull(dr["TrackingID"])) ? (int?)System.Convert.ToInt32(dr["TrackingID"]) : null;

            return new WcfTag(tagId, toolId, locationId, masterToolId, trackingId);
        }


    }
}
