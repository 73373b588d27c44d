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
    /// TrackingBags: bags that carry tools in process; a bag is only an id, its tag is in Tags.
    /// </summary>
    public class TrackingBagDb : IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        public TrackingBagDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Makes a new bag and returns its id.
        /// </summary>
        public int Add()
        {
            return Convert.ToInt32(Scalar(mDbConnection, "INSERT INTO TrackingBags " + DalFactory.OutputInsertedValue("ID") + " DEFAULT VALUES;" + DalFactory.SELECT_LAST_INSERTED_ROW));
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "TrackingBags", "ID", id);
        }
    }
}
