using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The contact employee of each location (LocationsContacts), as relations with Id1 the
    /// location and Id2 the employee; -1 as the employee means no contact.
    /// </summary>
    public class LocationsContactsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        public LocationsContactsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Sets the location's contact, replacing the one it had; -1 leaves it without one.
        /// </summary>
        public void Add(WcfIdRelation relation)
        {
            DbCommandHelper.Delete(mDbConnection, "LocationsContacts", "LocationID", relation.Id1);
            if (relation.Id2 != -1)
                Insert(mDbConnection, "LocationsContacts", ("LocationID", SqlDbType.Int, relation.Id1), ("EmployeeID", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "LocationsContacts", relations.FindAll(r => r.Id2 != -1), new[] { ("LocationID", typeof(int)), ("EmployeeID", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT LocationID, EmployeeID FROM LocationsContacts WHERE EmployeeID IS NOT NULL",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["LocationID"]), Id2 = Convert.ToInt32(r["EmployeeID"]) });
        }

        /// <summary>
        /// The location's contact employee, or -1.
        /// </summary>
        public int GetContactIdForLocationId(int locationId)
        {
            var id = Scalar(mDbConnection, "SELECT EmployeeID FROM LocationsContacts WHERE LocationID = @locationId", Param("@locationId", SqlDbType.Int, locationId));
            return id == null ? -1 : Convert.ToInt32(id);
        }
    }
}
