/*
 * Writes and deletes saved reports on one shared connection. Single inserts either let the
 * database assign the Id and write it back onto the report, or insert the caller's Id; the
 * constructor flag decides which. Deletes remove a report's scheduled reports first, through
 * ScheduledReportDb, and then remove the report rows themselves.
 */
using Common.Constants;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// Full updater for reports that also supports deletion by id.
    /// </summary>
    public class ReportDb : IDbUpdaterFull<WcfReport>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// When true, the database generates report Ids; when false, callers supply them.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public ReportDb(DbConnection dbConnection, bool useIdentityPK) 
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// Inserts one report, and with identity keys sets report.Id to the generated value.
        /// </summary>
        public void Add(WcfReport report)
        {
            // With identity keys, the Id column and @id are left out and OUTPUT INSERTED.Id
            // returns the new key. Otherwise "Id, " and "@id, " are placed ahead of the other
            // columns and values, and the trailing comma joins them to the list.
            var queryString = String.Format(@"INSERT INTO {0}
            (
                {1}
                {2},
                {3},
                {4},
                {5},
                {6}
            )
            {7}
            VALUES
            (
                {8}
                @name,
                @description,
                @reportType,
                @owner,
                @data
            )",
            DatabaseStrings.TableName_Reports,
            mUseIdentityPK ? string.Empty : DatabaseStrings.KeyColumn_Id + ", ",
            DatabaseStrings.KeyColumn_Name,
            DatabaseStrings.Description,
            DatabaseStrings.ReportType,
            DatabaseStrings.Owner,
            DatabaseStrings.Data,
            mUseIdentityPK ? "OUTPUT INSERTED." + DatabaseStrings.KeyColumn_Id : string.Empty,
            mUseIdentityPK ? string.Empty : "@id, ");

            using (DbCommand insertCmd = DalFactory.GetDbCommand(queryString, mDbConnection))
            {
                AddParameters(insertCmd, report);
                if (!mUseIdentityPK)
                {
                    insertCmd.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, report.Id));
                    insertCmd.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar reads the single value produced by the OUTPUT clause.
                    report.Id = (int)insertCmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Bulk-inserts all reports through a DataTable that carries each report's own Id, whatever
        /// the identity flag says.
        /// </summary>
        public void Add(List<WcfReport> reports)
        {
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add(DatabaseStrings.KeyColumn_Id, typeof(int));
                dt.Columns.Add(DatabaseStrings.KeyColumn_Name, typeof(string));
                dt.Columns.Add(DatabaseStrings.Description, typeof(string));
                dt.Columns.Add(DatabaseStrings.ReportType, typeof(int));
                dt.Columns.Add(DatabaseStrings.Owner, typeof(int));
                dt.Columns.Add(DatabaseStrings.Data, typeof(string));


                for (int i = 0; i < reports.Count; i++)
                {
                    dt.Rows.Add(
                        reports[i].Id,
                        reports[i].Name,
                        reports[i].Description,
                        reports[i].ReportType,
                        reports[i].Owner,
                        reports[i].Data);
                }

                DalFactory.BulkInsert(mDbConnection, DatabaseStrings.TableName_Reports, dt);
            }
        }

        /// <summary>
        /// Overwrites every editable column of the row whose Id equals report.Id; the Id itself is
        /// not changed.
        /// </summary>
        public void Update(WcfReport report)
        {
            var queryString = String.Format(
                @"UPDATE {0}
            SET
                Name = @name,
                Description = @description,
                ReportType = @reportType,
                Owner = @owner,
                Data = @data
            WHERE {0}.{1} = @targetId", DatabaseStrings.TableName_Reports, DatabaseStrings.KeyColumn_Id);

            using (DbCommand updateCmd = DalFactory.GetDbCommand(queryString, mDbConnection))
            {
                AddParameters(updateCmd, report);

                updateCmd.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, report.Id));

                updateCmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Binds the five value parameters shared by the insert and update statements.
        /// </summary>
        private void AddParameters(DbCommand command, WcfReport report)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, report.Name));
            command.Parameters.Add(DalFactory.GetDbParameter("@description", SqlDbType.NVarChar, report.Description));
            command.Parameters.Add(DalFactory.GetDbParameter("@reportType", SqlDbType.Int, report.ReportType));
            // A null Owner is written as DBNull so the column is stored as SQL NULL.
            command.Parameters.Add(DalFactory.GetDbParameter("@owner", SqlDbType.Int, report.Owner.HasValue ? (object)report.Owner.GetValueOrDefault() : DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@data", SqlDbType.NVarChar, report.Data));
        }

        /// <summary>
        /// Scheduled reports for the id are removed before the report, so none is left pointing at
        /// a deleted report.
        /// </summary>
        public void Delete(int id)
        {
            var schedReportDb = new ScheduledReportDb(mDbConnection, mUseIdentityPK);
            schedReportDb.DeleteForReportId(id);

            using (DbCommand cmd = DalFactory.GetDbCommand(String.Format("DELETE FROM {0} WHERE {1} = @targetId", DatabaseStrings.TableName_Reports, DatabaseStrings.KeyColumn_Id), mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, id));

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every report owned by the employee, after first removing each of those reports'
        /// scheduled reports.
        /// </summary>
        public void DeleteForEmployeeID(int id)
        {
            var schedReportDb = new ScheduledReportDb(mDbConnection, mUseIdentityPK);
            var getter = new Getters.WcfReportGetter(mDbConnection, null, null);
            // The owned reports are loaded before anything is deleted, because their Ids are
            // needed to clear the matching schedules.
            var reports = getter.FilterByOwnerId(id, false);
            reports.ForEach(i => schedReportDb.DeleteForReportId(i.Id));

            // Removes the reports by Owner in one statement once their schedules are gone.
            var queryString = String.Format(@"DELETE FROM {0} WHERE {1} = @targetId", DatabaseStrings.TableName_Reports, DatabaseStrings.Owner);
            using (DbCommand cmd = DalFactory.GetDbCommand(queryString, mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, id));

                cmd.ExecuteNonQuery();
            }
        }
    }
}
