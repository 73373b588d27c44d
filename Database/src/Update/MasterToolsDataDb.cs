/*
 * Stores one SignatureConstants string per master tool in MasterToolsData, using MasterToolID to
 * pick the row for insert, update and delete.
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
    /// MasterToolsData: the signature constants of a master tool, keyed by MasterToolID.
    /// </summary>
    public class MasterToolsDataDb : IDbUpdaterFull<WcfMasterToolData>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        public MasterToolsDataDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfMasterToolData item)
        {
            Insert(mDbConnection, "MasterToolsData", ("MasterToolID", SqlDbType.Int, item.MasterToolId), ("SignatureConstants", SqlDbType.NVarChar, item.SignatureConstants));
        }

        public void Update(WcfMasterToolData item)
        {
            // MasterToolID identifies the row, and only SignatureConstants is written; Add must
            // have made the row first.
            DbCommandHelper.Update(mDbConnection, "MasterToolsData", ("MasterToolID", SqlDbType.Int, item.MasterToolId), ("SignatureConstants", SqlDbType.NVarChar, item.SignatureConstants));
        }

        public void Delete(int masterToolId)
        {
            // Removes only the master tool's data row, keyed by MasterToolID.
            DbCommandHelper.Delete(mDbConnection, "MasterToolsData", "MasterToolID", masterToolId);
        }
    }
}
