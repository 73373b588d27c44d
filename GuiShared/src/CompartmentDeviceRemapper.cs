using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Database;
using Database.Update;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// Changes compartment ids in the device database, together with the compartment events that
    /// point at them.
    /// </summary>
    public class CompartmentDeviceRemapper
    {
        /// <summary>
        /// Ids from here up are out of the device's own range; the device hands out ids below it.
        /// </summary>
        private const int LOCAL_ID_RANGE_END = 100000;

        private readonly DbConnection mDbConnection;

        public CompartmentDeviceRemapper(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Gives the local compartment the id the service returned for it.
        /// </summary>
        public void Remap(WcfCompartmentSyncData remap)
        {
            ChangeId(remap.LocalCompartmentID, remap.Compartment.ID);
        }

        /// <summary>
        /// Moves every compartment outside the local range to the next free local id.
        /// </summary>
        public void RemapAllToLocalIdRange()
        {
            var outOfRangeIds = new List<int>();
            using (var command = DalFactory.GetDbCommand("SELECT ID FROM Compartments WHERE ID >= @rangeEnd", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@rangeEnd", SqlDbType.Int, LOCAL_ID_RANGE_END));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        outOfRangeIds.Add(Convert.ToInt32(reader[0]));
                    }
                }
            }

            foreach (int id in outOfRangeIds)
            {
                using (var command = DalFactory.GetDbCommand(QueryStrings.NextAvailableLocalizedIDQuery("Compartments", "ID"), mDbConnection))
                {
                    ChangeId(id, Convert.ToInt32(command.ExecuteScalar()));
                }
            }
        }

        private void ChangeId(int oldId, int newId)
        {
            foreach (string sql in new[]
                     {
                         "UPDATE Compartments SET ID = @newId WHERE ID = @oldId",
                         "UPDATE CompartmentEvents SET CompartmentID = @newId WHERE CompartmentID = @oldId"
                     })
            {
                using (var command = DalFactory.GetDbCommand(sql, mDbConnection))
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@newId", SqlDbType.Int, newId));
                    command.Parameters.Add(DalFactory.GetDbParameter("@oldId", SqlDbType.Int, oldId));
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
