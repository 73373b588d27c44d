/*
 * Keeps one row of serialized event data per compartment in CompartmentEvents, inserting,
 * rewriting and removing it through the shared DbCommandHelper statements, with CompartmentID as
 * the key both when a row is inserted and when one is matched.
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
    /// CompartmentEvents: the serialized event data of a compartment, keyed by CompartmentID.
    /// </summary>
    public class CompartmentEventDb : IDbUpdaterFull<WcfCompartmentEvent>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        public CompartmentEventDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The table has no identity key, so the caller's CompartmentID is written as given.
        /// </summary>
        public void Add(WcfCompartmentEvent item)
        {
            Insert(mDbConnection, "CompartmentEvents", ("CompartmentID", SqlDbType.Int, item.CompartmentID), ("DataSerialized", SqlDbType.NVarChar, item.DataSerialized));
        }

        public void Update(WcfCompartmentEvent item)
        {
            // Rewrites only DataSerialized of the row whose CompartmentID matches; an unknown id
            // matches no row and nothing changes.
            DbCommandHelper.Update(mDbConnection, "CompartmentEvents", ("CompartmentID", SqlDbType.Int, item.CompartmentID), ("DataSerialized", SqlDbType.NVarChar, item.DataSerialized));
        }

        public void Delete(int compartmentId)
        {
            DbCommandHelper.Delete(mDbConnection, "CompartmentEvents", "CompartmentID", compartmentId);
        }
    }
}
