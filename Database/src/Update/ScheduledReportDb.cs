/*
 * Saves report schedules and removes them either by id or by any of the rows they point to. Add
 * and Update share one list of value columns, so the two stay in step. The id goes through Insert
 * on add and into the WHERE clause on update. The DeleteFor methods clear every schedule tied to
 * one custom report, employee, group or location.
 */
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// ScheduledReports: standard or custom reports sent on a schedule to an employee or a group.
    /// </summary>
    public class ScheduledReportDb : IDbUpdaterFull<WcfScheduledReport>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// Handed to Insert along with the current Id; Add stores the id that Insert returns.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public ScheduledReportDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfScheduledReport item)
        {
            // Both destination columns and both report columns are written every time, and which
            // one of each pair is set is left to the caller. AttachmentType and Language are
            // stored as their int values.
            return new (string, SqlDbType, object)[]
            {
                ("Description", SqlDbType.NVarChar, item.Description), ("LocationId", SqlDbType.Int, item.LocationId),
                ("DestEmployeeId", SqlDbType.Int, item.DestEmployeeId), ("DestGroupId", SqlDbType.Int, item.DestGroupId),
                ("ReportStandardId", SqlDbType.Int, item.ReportStandardId), ("ReportCustomId", SqlDbType.Int, item.ReportCustomId),
                ("DayOfWeek", SqlDbType.Int, item.DayOfWeek), ("DayOfMonth", SqlDbType.Int, item.DayOfMonth),
                ("TimeOfDayMinutes", SqlDbType.Int, item.TimeOfDayMinutes), ("TimeZoneId", SqlDbType.NVarChar, item.TimeZoneId),
                ("AttachmentType", SqlDbType.Int, (int)item.AttachmentType), ("DateTimeFormat", SqlDbType.NVarChar, item.DateTimeFormat),
                ("Language", SqlDbType.Int, (int)item.Language)
            };
        }

        public void Add(WcfScheduledReport item)
        {
            item.Id = Insert(mDbConnection, "ScheduledReports", mUseIdentityPK, "ID", item.Id, Values(item));
        }

        public void Update(WcfScheduledReport item)
        {
            DbCommandHelper.Update(mDbConnection, "ScheduledReports", ("ID", SqlDbType.Int, item.Id), Values(item));
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "ScheduledReports", "ID", id);
        }

        /// <summary>
        /// Removes the schedules of a custom report.
        /// </summary>
        public void DeleteForReportId(int reportId)
        {
            // Matches ReportCustomId only, so schedules of standard reports are never removed
            // here.
            DbCommandHelper.Delete(mDbConnection, "ScheduledReports", "ReportCustomId", reportId);
        }

        public void DeleteForEmployeeId(int employeeId)
        {
            // Removes every schedule sent to the employee; schedules sent to groups stay.
            DbCommandHelper.Delete(mDbConnection, "ScheduledReports", "DestEmployeeId", employeeId);
        }

        public void DeleteForGroupId(int groupId)
        {
            DbCommandHelper.Delete(mDbConnection, "ScheduledReports", "DestGroupId", groupId);
        }

        public void DeleteForLocationId(int locationId)
        {
            // Matches the exact LocationId only, not the locations below it.
            DbCommandHelper.Delete(mDbConnection, "ScheduledReports", "LocationId", locationId);
        }
    }
}
