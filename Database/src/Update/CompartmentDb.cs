/*
 * Stores device compartments: each row ties a LocationID and CompartmentNumber to a Type and a
 * ToolID that can be NULL. Single adds take their Id from Insert, while the bulk path writes the
 * Ids the items carry. On a device database both deletes remove the referring CompartmentEvents
 * rows before the compartments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Compartments of devices (lockers, bins), each numbered within its device location and
    /// holding at most one tool.
    /// </summary>
    public class CompartmentDb : IDbUpdaterFull<WcfCompartment>, IDbUpdaterBulk<WcfCompartment>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;
        private readonly bool mIsDeviceDb;

        /// <summary>
        /// On a device database the compartment's CompartmentEvents row goes with it when it is
        /// deleted.
        /// </summary>
        public CompartmentDb(DbConnection dbConnection, bool useIdentityPK, bool isDeviceDb)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
            mIsDeviceDb = isDeviceDb;
        }

        /// <summary>
        /// Shared by Add and Update so both write the same four columns; Type goes in as its int
        /// value.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfCompartment item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("LocationID", SqlDbType.Int, item.LocationID), ("CompartmentNumber", SqlDbType.Int, item.CompartmentNumber),
                ("Type", SqlDbType.Int, (int)item.Type), ("ToolID", SqlDbType.Int, item.ToolID)
            };
        }

        public void Add(WcfCompartment item)
        {
            item.ID = Insert(mDbConnection, "Compartments", mUseIdentityPK, "ID", item.ID, Values(item));
        }

        public void Add(List<WcfCompartment> items)
        {
            // Unlike Add, the ID column is written from each item, so the items must already carry
            // their keys.
            BulkInsert(mDbConnection, "Compartments", items,
                new[] { ("ID", typeof(int)), ("LocationID", typeof(int)), ("CompartmentNumber", typeof(int)), ("Type", typeof(int)), ("ToolID", typeof(int)) },
                i => new object[] { i.ID, i.LocationID, i.CompartmentNumber, (int)i.Type, i.ToolID });
        }

        public void Update(WcfCompartment item)
        {
            DbCommandHelper.Update(mDbConnection, "Compartments", ("ID", SqlDbType.Int, item.ID), Values(item));
        }

        public void Delete(int id)
        {
            // Events go first so no CompartmentEvents row is left pointing at a deleted
            // compartment.
            if (mIsDeviceDb)
                DbCommandHelper.Delete(mDbConnection, "CompartmentEvents", "CompartmentID", id);
            DbCommandHelper.Delete(mDbConnection, "Compartments", "ID", id);
        }

        public void DeleteAllForLocation(int locationId)
        {
            // The subquery finds the location's compartment Ids before the next step deletes them;
            // in the other order the events would be left behind.
            if (mIsDeviceDb)
                Execute(mDbConnection, "DELETE FROM CompartmentEvents WHERE CompartmentID IN (SELECT ID FROM Compartments WHERE LocationID = @locationId)",
                    Param("@locationId", SqlDbType.Int, locationId));
            DbCommandHelper.Delete(mDbConnection, "Compartments", "LocationID", locationId);
        }

        /// <summary>
        /// Empties the compartment that holds the tool.
        /// </summary>
        public void RemoveToolFromCompartment(int toolId)
        {
            // Every compartment holding the tool is cleared, not only one; the rows stay, with
            // ToolID NULL.
            Execute(mDbConnection, "UPDATE Compartments SET ToolID = NULL WHERE ToolID = @toolId", Param("@toolId", SqlDbType.Int, toolId));
        }
    }
}
