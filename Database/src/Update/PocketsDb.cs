/*
 * Writes pocket rows. Single inserts and updates share one list of value columns, while bulk
 * inserts and deletes work on whole rows by ID. The ID is kept out of that list because Add hands
 * it to Insert as the key and Update uses it in the WHERE clause.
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
    /// Pockets: the cut-outs in device drawers, each with its region of interest and master tool.
    /// </summary>
    public class PocketsDb : IDbUpdaterFull<WcfPocket>, IDbUpdaterBulk<WcfPocket>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// Passed to Insert together with the item's current ID; Add writes the id that Insert
        /// returns back into the item.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public PocketsDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfPocket item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("LocationID", SqlDbType.Int, item.LocationID), ("Drawer", SqlDbType.Int, item.Drawer), ("Tolerance", SqlDbType.Int, item.Tolerance),
                ("ROIID", SqlDbType.Int, item.ROIID), ("MasterToolID", SqlDbType.Int, item.MasterToolID),
                ("FoamFilePartNumber", SqlDbType.NVarChar, item.FoamFilePartNumber), ("FoamFileSNumber", SqlDbType.Int, item.FoamFileSNumber)
            };
        }

        public void Add(WcfPocket item)
        {
            // After this call the item carries the id its row was stored under.
            item.ID = Insert(mDbConnection, "Pockets", mUseIdentityPK, "ID", item.ID, Values(item));
        }

        public void Add(List<WcfPocket> items)
        {
            // Unlike the single Add, this writes each item's own ID, does not consult
            // mUseIdentityPK and gives no ids back.
            BulkInsert(mDbConnection, "Pockets", items,
                new[] { ("ID", typeof(int)), ("LocationID", typeof(int)), ("Drawer", typeof(int)), ("Tolerance", typeof(int)), ("ROIID", typeof(int)),
                        ("MasterToolID", typeof(int)), ("FoamFilePartNumber", typeof(string)), ("FoamFileSNumber", typeof(int)) },
                i => new object[] { i.ID, i.LocationID, i.Drawer, i.Tolerance, i.ROIID, i.MasterToolID, i.FoamFilePartNumber, i.FoamFileSNumber });
        }

        public void Update(WcfPocket item)
        {
            DbCommandHelper.Update(mDbConnection, "Pockets", ("ID", SqlDbType.Int, item.ID), Values(item));
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "Pockets", "ID", id);
        }
    }
}
