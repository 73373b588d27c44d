using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using Database.ChangeLogging;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Groups of employees, each with a home location.
    /// </summary>
    public class GroupDb : IDbUpdaterFull<WcfGroup>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;
        private readonly LogInfo mLogInfo;

        /// <summary>
        /// For the service database: identity keys, and home location moves are logged.
        /// </summary>
        public GroupDb(LogInfo logInfo) : this(logInfo.DbConnection, true)
        {
            mLogInfo = logInfo;
        }

        public GroupDb(DbConnection dbConnection, bool useIdentityPK = false)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfGroup group)
        {
            return new (string, SqlDbType, object)[]
            {
                ("Deactivated", SqlDbType.Bit, group.Deactivated), ("Name", SqlDbType.NVarChar, group.Name), ("HomeLocationID", SqlDbType.Int, group.HomeLocationId)
            };
        }

        public void Add(WcfGroup group)
        {
            group.Id = Insert(mDbConnection, "Groups", mUseIdentityPK, "ID", group.Id, Values(group));
        }

        public void Update(WcfGroup group)
        {
            DbCommandHelper.Update(mDbConnection, "Groups", ("ID", SqlDbType.Int, group.Id), Values(group));
        }

        /// <summary>
        /// Frees the name from any other group, so the group with the id can take it.
        /// </summary>
        public void ClearUniqueFieldsNotAssignedToGroup(int groupId, string name)
        {
            if (name == null)
                return;
            Execute(mDbConnection, "UPDATE Groups SET Name = NULL WHERE Name = @name AND ID <> @id",
                Param("@name", SqlDbType.NVarChar, name), Param("@id", SqlDbType.Int, groupId));
        }

        /// <summary>
        /// Moves every group homed at one location to another. With the logging constructor the
        /// move is written to the event log as a removal and an addition per group, and those
        /// events are returned.
        /// </summary>
        public List<WcfEventLog> MigrateGroupHomeLocations(int fromLocationId, int toLocationId)
        {
            var groupIds = ReadInts(mDbConnection, "SELECT ID FROM Groups WHERE HomeLocationID = @from", Param("@from", SqlDbType.Int, fromLocationId));
            Execute(mDbConnection, "UPDATE Groups SET HomeLocationID = @to WHERE HomeLocationID = @from",
                Param("@to", SqlDbType.Int, toLocationId), Param("@from", SqlDbType.Int, fromLocationId));

            var events = new List<WcfEventLog>();
            if (mLogInfo == null)
                return events;
            foreach (var groupId in groupIds)
            {
                events.Add(GroupLogBuilder.HomeLocationAdded(mLogInfo.LogTime, mLogInfo.EmployeeId, groupId, toLocationId));
                events.Add(GroupLogBuilder.HomeLocationRemoved(mLogInfo.LogTime, mLogInfo.EmployeeId, groupId, fromLocationId));
            }
            var eventLogDb = new EventLogDb(mDbConnection, true);
            events.ForEach(eventLogDb.AddEventLog);
            return events;
        }
    }
}
