/*
 * Stores and modifies ToolsInProcess rows, which record a tool or personal tool in process with
 * its tracking, responsible employee, location, compartment and destination. Add and Update take
 * their values from AddParams. Add lets the database assign the row ID and copies it back into the
 * item. Deletes match on any of three keys. The location methods move in-process rows from one
 * location to another in bulk and clear their compartment.
 */
using System;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// Reads and writes the ToolsInProcess table over one shared connection.
    /// </summary>
    public class ToolsInProcessDb: IDbUpdaterFull<WcfToolInProcess>, IDbDelete<WcfToolInProcess>
    {
        private readonly DbConnection mDbConnection;

        public ToolsInProcessDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// OUTPUT INSERTED.ID returns the generated key as the single result, which ExecuteScalar
        /// reads and writes back into item.Id.
        /// </summary>
        public void Add(WcfToolInProcess item)
        {
            using (var command = DalFactory.GetDbCommand(@"INSERT INTO ToolsInProcess
            (
                ToolID,
                PersonalToolID,
                TrackingID,
                StartTime,
                OriginatorID,
                RespEmpID,
                LocationID,
                Compartment,
                DestLocationId,
                DestEmpId
            )
            OUTPUT INSERTED.ID
            VALUES
            (
                @toolId,
                @personalToolId,
                @trackingId,
                @startTime,
                @originatorId,
                @respEmpId,
                @locationId,
                @compartment,
                @destLocationId,
                @destEmpId
            )",mDbConnection))
            {
                AddParams(command,item);

                item.Id = (int)(command.ExecuteScalar());
            }     
        }

        /// <summary>
        /// Only the tracking, responsibility, location, compartment and destination columns change.
        /// ToolID, PersonalToolID, StartTime and OriginatorID keep their stored values, even though
        /// AddParams also supplies them.
        /// </summary>
        public void Update(WcfToolInProcess tip)
        {
            using (var command = DalFactory.GetDbCommand($@"
                UPDATE ToolsInProcess
                SET
                    TrackingID = @trackingId,
                    RespEmpID = @respEmpId,
                    LocationID = @locationId,
                    Compartment = @compartment,
                    DestLocationId = @destLocationId,
                    DestEmpId = @destEmpId
                    
                WHERE ToolsInProcess.ID = @targetId;", mDbConnection))
            {
                AddParams(command,tip);
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, tip.Id));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Shared by Add and Update. Every nullable ID is sent as DBNull when it has no value, so
        /// the column stores SQL NULL.
        /// </summary>
        private void AddParams(DbCommand command, WcfToolInProcess tip)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, tip.ToolID.HasValue == false ? DBNull.Value : (object)tip.ToolID ));
            command.Parameters.Add(DalFactory.GetDbParameter("@personalToolId", SqlDbType.Int, tip.PersonalToolID.HasValue == false ? DBNull.Value : (object)tip.PersonalToolID ));
            command.Parameters.Add(DalFactory.GetDbParameter("@trackingId", SqlDbType.Int, tip.TrackingID.HasValue == false ? DBNull.Value : (object)tip.TrackingID ));
            command.Parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.DateTime, tip.StartTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@originatorId", SqlDbType.Int, tip.OriginatorID));
            command.Parameters.Add(DalFactory.GetDbParameter("@respEmpId", SqlDbType.Int, tip.RespEmpId));
            command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, tip.LocationId));
            command.Parameters.Add(DalFactory.GetDbParameter("@compartment", SqlDbType.Int, tip.Compartment.HasValue == false ? DBNull.Value : (object)tip.Compartment));
            command.Parameters.Add(DalFactory.GetDbParameter("@destLocationId", SqlDbType.Int, tip.DestLocationId.HasValue == false ? DBNull.Value : (object)tip.DestLocationId));
            command.Parameters.Add(DalFactory.GetDbParameter("@destEmpId", SqlDbType.Int, tip.DestEmpId.HasValue == false ? DBNull.Value : (object)tip.DestEmpId));
        }

        /// <summary>
        /// Builds an item with only ToolID set and relies on Delete's OR matching to remove that
        /// tool's rows.
        /// </summary>
        public void DeleteByToolId(int toolId)
        {
            Delete(new WcfToolInProcess { ToolID = toolId });
        }

        /// <summary>
        /// Deletes every row matching the ToolID, the PersonalToolID or the row ID, so one call can
        /// remove several rows.
        /// </summary>
        public void Delete(WcfToolInProcess tip)
        {
            using (var command = DalFactory.GetDbCommand(@"
DELETE FROM ToolsInProcess 
WHERE 
    ToolID = @toolId
    OR PersonalToolID = @pToolID
    OR ID = @id", mDbConnection))
            {
                // A missing ID is replaced with -1, so the comparison is against an integer rather
                // than NULL.
                command.Parameters.Add(DalFactory.GetDbParameter("@toolID", SqlDbType.Int,tip.ToolID ?? -1));
                command.Parameters.Add(DalFactory.GetDbParameter("@pToolID", SqlDbType.Int,tip.PersonalToolID ?? -1));
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int,tip.Id));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves every in-process row at locationId to newLocationId and clears its compartment,
        /// whatever compartment it was in.
        /// </summary>
        public void UpdateLocationIdAndClearCompartmentByLocationId(int locationId, int newLocationId)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
                UPDATE ToolsInProcess
                SET
                    LocationID = @newLocationId,
                    Compartment = NULL
                    
                WHERE ToolsInProcess.LocationID = @locationId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
                command.Parameters.Add(DalFactory.GetDbParameter(@"@newLocationId", SqlDbType.Int, newLocationId));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Narrower than the entire-device variant: only rows at locationId that sit in this
        /// compartment are moved and have their compartment cleared.
        /// </summary>
        public void UpdateForAbandonedOrChangedCompartment(int compartmentId, int locationId, int newLocationId)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
                UPDATE ToolsInProcess
                SET
                    LocationID = @newLocationId,
                    Compartment = NULL
                    
                WHERE ToolsInProcess.LocationID = @locationId AND ToolsInProcess.Compartment = @compartmentId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
                command.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                command.Parameters.Add(DalFactory.GetDbParameter("@compartmentId", SqlDbType.Int, compartmentId));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same effect as UpdateLocationIdAndClearCompartmentByLocationId: every row at the
        /// location is moved to newLocationId and loses its compartment.
        /// </summary>
        public void UpdateForAbandonedOrChangedCompartmentEntireDevice(int locationId, int newLocationId)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
                UPDATE ToolsInProcess
                SET
                    LocationID = @newLocationId,
                    Compartment = NULL
                    
                WHERE ToolsInProcess.LocationID = @locationId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
                command.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));

                command.ExecuteNonQuery();
            }
        }
    }
}
