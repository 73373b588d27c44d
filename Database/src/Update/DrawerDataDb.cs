/*
 * Reads and writes the DrawerData table, one row per drawer number holding training flags, their
 * timestamps and a bad-scan flag, over a connection the caller supplies and keeps open. Single
 * inserts and updates share one parameter builder, list inserts go through a DataTable to a bulk
 * insert, and reads turn each row back into an object through one extractor. UpdateTrainingDates
 * and UpdateWithPendingUpdate build on these: they write the drawer row first and may then record
 * a pending update, keyed by drawer number, for a device location. RefreshDrawerStates runs a
 * separate aggregate query over tools and fills drawer display objects the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Database.DisplayClasses;

namespace Database.Update
{
    public class DrawerDataDb : IDbUpdaterBulk<WcfDrawerData>
    {
        /// <summary>
        /// Shared by every command this class creates; the class neither opens nor disposes it, so
        /// it must be open before any method runs.
        /// </summary>
        private readonly DbConnection mDbConnection;
        public DrawerDataDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        #region Add
        public void Add(WcfDrawerData drawerData)
        {
            // Inserts exactly one row; every column value comes from AddParameters, the same
            // builder Update uses.
            using (var command = DalFactory.GetDbCommand(
                @"INSERT INTO DrawerData
            (
                DrawerNumber,
                ValidCameraTraining,
                CameraTrainingDateTime,
                ValidSignatureTraining,
                FullSignatureTrainingDateTime,
                HasIndividualSignatureTraining,
                IndividualSignatureTrainingDateTime,
                BadScan,
                BadScanDateTime
            )
            VALUES
            (
                @drawerNumber,
                @validCameraTraining,
                @cameraTrainingDateTime,
                @validSignatureTraining,
                @fullSignatureTrainingDateTime,
                @hasIndividualSignatureTraining,
                @individualSignatureTrainingDateTime,
                @badScan,
                @badScanDateTime
            )", mDbConnection))
            {
                AddParameters(command, drawerData);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Bulk path for many drawers: rows are built in memory and handed to DalFactory.BulkInsert
        /// as one table instead of one INSERT per item.
        /// </summary>
        public void Add(List<WcfDrawerData> items)
        {
            using (var dataTable = new DataTable())
            {
                // Column names must match the DrawerData columns, and their order must match the
                // argument order in Rows.Add below, because Rows.Add fills columns by position.
                dataTable.Columns.Add("DrawerNumber", typeof(Int32));
                dataTable.Columns.Add("ValidCameraTraining", typeof(Boolean));
                dataTable.Columns.Add("CameraTrainingDateTime", typeof(DateTime));
                dataTable.Columns.Add("ValidSignatureTraining", typeof(Boolean));
                dataTable.Columns.Add("FullSignatureTrainingDateTime", typeof(DateTime));
                dataTable.Columns.Add("HasIndividualSignatureTraining", typeof(Boolean));
                dataTable.Columns.Add("IndividualSignatureTrainingDateTime", typeof(DateTime));
                dataTable.Columns.Add("BadScan", typeof(Boolean));
                dataTable.Columns.Add("BadScanDateTime", typeof(DateTime));

                for (var i = 0; i < items.Count; i++)
                {
                    dataTable.Rows.Add(
                        items[i].DrawerNumber,
                        items[i].ValidCameraTraining,
                        items[i].CameraTrainingDateTime,
                        items[i].ValidSignatureTraining,
                        items[i].FullSignatureTrainingDateTime,
                        items[i].HasIndividualSignatureTraining,
                        items[i].IndividualSignatureTrainingDateTime,
                        items[i].BadScan,
                        items[i].BadScanDateTime);
                }
                // An empty list still reaches this call, with a table that has columns but no
                // rows.
                DalFactory.BulkInsert(mDbConnection, "DrawerData", dataTable);
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// The row is written before the pending update is recorded, so the pending record never
        /// points at a change that has not yet been made.
        /// </summary>
        public void UpdateWithPendingUpdate(WcfDrawerData drawerData, int deviceLocationId)
        {
            Update(drawerData);
            CreatePendingUpdate(drawerData, deviceLocationId);
        }

        /// <summary>
        /// Builds a DrawerData pending update whose UpdateId is the drawer number and whose time is
        /// UTC now, then lets PendingUpdateDb.UpdateForDevice store it for the given location.
        /// </summary>
        private void CreatePendingUpdate(WcfDrawerData drawerData, int deviceLocationId)
        {
            var pendingUpdateDb = new PendingUpdateDb(mDbConnection);
            var pendingUpdate = new WcfPendingUpdate
            {
                UpdateType = PendingUpdateTypes.DrawerData,
                UpdateId = drawerData.DrawerNumber,
                TimeUpdated = DateTime.UtcNow,
                LocationId = deviceLocationId
            };

            pendingUpdateDb.UpdateForDevice(pendingUpdate);
        }

        /// <summary>
        /// Rewrites every column except DrawerNumber, which is only the key in WHERE; if no row has
        /// that number, nothing changes and no error is raised here.
        /// </summary>
        public void Update(WcfDrawerData drawerData)
        {
            using (var command = DalFactory.GetDbCommand(
                @"UPDATE DrawerData
            SET
                ValidCameraTraining = @validCameraTraining,
                CameraTrainingDateTime = @cameraTrainingDateTime,
                ValidSignatureTraining = @validSignatureTraining,
                FullSignatureTrainingDateTime = @fullSignatureTrainingDateTime,
                HasIndividualSignatureTraining = @hasIndividualSignatureTraining,
                IndividualSignatureTrainingDateTime = @individualSignatureTrainingDateTime,
                BadScan = @badScan,
                BadScanDateTime = @badScanDateTime
            WHERE DrawerNumber = @drawerNumber", mDbConnection))
            {
                // AddParameters also adds @drawerNumber, which this statement needs for its WHERE
                // clause.
                AddParameters(command, drawerData);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Used by both Add and Update, so both statements must keep using these nine parameter
        /// names; the date values are passed as they are, with no DBNull mapping.
        /// </summary>
        private void AddParameters(DbCommand command, WcfDrawerData drawerData)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@drawerNumber", SqlDbType.Int, drawerData.DrawerNumber));
            command.Parameters.Add(DalFactory.GetDbParameter("@validCameraTraining", SqlDbType.Bit, drawerData.ValidCameraTraining));
            command.Parameters.Add(DalFactory.GetDbParameter("@cameraTrainingDateTime", SqlDbType.DateTime, drawerData.CameraTrainingDateTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@validSignatureTraining", SqlDbType.Bit, drawerData.ValidSignatureTraining));
            command.Parameters.Add(DalFactory.GetDbParameter("@fullSignatureTrainingDateTime", SqlDbType.DateTime, drawerData.FullSignatureTrainingDateTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@hasIndividualSignatureTraining", SqlDbType.Bit, drawerData.HasIndividualSignatureTraining));
            command.Parameters.Add(DalFactory.GetDbParameter("@individualSignatureTrainingDateTime", SqlDbType.DateTime, drawerData.IndividualSignatureTrainingDateTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@badScan", SqlDbType.Bit, drawerData.BadScan));
            command.Parameters.Add(DalFactory.GetDbParameter("@badScanDateTime", SqlDbType.DateTime, drawerData.BadScanDateTime));
        }
        #endregion

        public WcfDrawerData GetByDrawerNumber(int drawerNumber)
        {
            // SELECT * is safe here because ExtractFromDataReader reads columns by name, not by
            // position.
            using (var command = DalFactory.GetDbCommand("SELECT * FROM DrawerData WHERE DrawerNumber = @drawerNumber", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@drawerNumber", SqlDbType.Int, drawerNumber));

                using (var dr = command.ExecuteReader())
                {
                    // Only the first row is read; if no row exists for the drawer number, null is
                    // returned.
                    return dr.Read()
                        ? ExtractFromDataReader(dr)
                        : null;
                }
            }
        }

        /// <summary>
        /// Marks the chosen trainings as completed for one drawer, creating the row when it does
        /// not exist yet, and records a pending update only when a device location id is given.
        /// Example: drawer 5 with no row and updateCameraTraining true leads to a new
        /// WcfDrawerData(5), CameraTrainingCompleted on it, and then Add.
        /// </summary>
        public void UpdateTrainingDates(
            int drawerNumber,
            bool updateCameraTraining = false,
            bool updateFullSignatureTraining = false,
            bool updateIndividualSignatureTraining = false,
            int? pendingUpdateDeviceId = null)
        {
            var existingTraining = GetByDrawerNumber(drawerNumber);
            if (existingTraining == null)
            {
                // The local function below captures this variable, so it has to be assigned before
                // CompleteTrainings runs or the calls would land on null.
                existingTraining = new WcfDrawerData(drawerNumber);
                // Trainings are completed before Add or Update, so the values written already
                // include the new completion state.
                CompleteTrainings();
                Add(existingTraining);
            }
            else
            {
                CompleteTrainings();
                Update(existingTraining);
            }
            // pendingUpdateDeviceId is passed on as the LocationId of the pending update; with
            // null, no pending update is made.
            if (pendingUpdateDeviceId != null)
            {
                CreatePendingUpdate(existingTraining, pendingUpdateDeviceId.Value);
            }

            // Each flag calls its own completion method; with all three flags false, the row is
            // still inserted or rewritten, but with unchanged values.
            void CompleteTrainings()
            {
                if (updateCameraTraining)
                {
                    existingTraining.CameraTrainingCompleted();
                }
                if (updateFullSignatureTraining)
                {
                    existingTraining.FullSignatureTrainingCompleted();
                }
                if (updateIndividualSignatureTraining)
                {
                    existingTraining.IndividualSignatureTrainingCompleted();
                }
            }
        }

        /// <summary>
        /// Sets the training and tool-state flags on the display objects for one employee; rows
        /// whose drawer number has no matching display object are skipped, and display objects with
        /// no DrawerData row keep their old values.
        /// </summary>
        public void RefreshDrawerStates(IEnumerable<DrawerStateDisplay> drawerStates, int employeeId)
        {
            // The inner query makes one row per active tool with 0/1 flags, split into any holder
            // and the given employee; the outer query ORs them per drawer through SUM > 0.
            // Example: a drawer whose only tool is issued, with a status whose HideIssuedTool is
            // 0, gets issued = 1 and issuedMgdOut = 0. A drawer with no active tools only gets
            // NULLs from the LEFT JOIN, SUM of NULL is not > 0, so every flag is 0.
            const string query = @"
SELECT 
    dd.DrawerNumber,
    dd.ValidSignatureTraining,
    case when SUM(toolState.issuedMgdOut) > 0 then 1 else 0 end as issuedMgdOut,
    case when SUM(toolState.alerted) > 0 then 1 else 0 end as alerted,
    case when SUM(toolState.issued) > 0 then 1 else 0 end as issued,
    case when SUM(toolState.issuedToEmpMgdOut) > 0 then 1 else 0 end as issuedToEmpMgdOut,
    case when SUM(toolState.issuedToEmpAlerted) > 0 then 1 else 0 end as issuedToEmpAlerted,
    case when SUM(toolState.issuedToEmp) > 0  then 1 else 0 end as issuedToEmp,
    case when SUM(toolState.undefined) > 0 then 1 else 0 end as undefined,
    case when SUM(toolState.undefinedToEmp) > 0  then 1 else 0 end as undefinedToEmp
FROM DrawerData dd
LEFT JOIN (
    SELECT
        p.Drawer as dwr,
        case when SUM(st.HideIssuedTool) > 0 AND SUM(it.ToolID) > 0 then 1 else 0 end as issuedMgdOut, 
        case when COALESCE(SUM(st.HideIssuedTool), 0) == 0 AND SUM(st.GenerateAlert) > 0 then 1 else 0 end as alerted,
	    case when COALESCE(SUM(st.HideIssuedTool), 0) == 0 AND SUM(it.ToolID) > 0 then 1 else 0 end as issued,
        case when COALESCE(SUM(it2.ToolID), 0)  > 0 AND SUM(st.HideIssuedTool) > 0 then 1 else 0 end as issuedToEmpMgdOut, 
        case when COALESCE(SUM(it2.ToolID), 0)  > 0 AND COALESCE(SUM(st.HideIssuedTool), 0) == 0 AND SUM(st.GenerateAlert) > 0 then 1 else 0 end as issuedToEmpAlerted,
	    case when COALESCE(SUM(it2.ToolID), 0)  > 0 AND COALESCE(SUM(st.HideIssuedTool), 0) == 0 then 1 else 0 end as issuedToEmp,
        case when COALESCE(SUM(st.HideIssuedTool), 0) == 0 AND SUM(st.UndefinedState) > 0 then 1 else 0 end as undefined,
        case when COALESCE(SUM(st2.HideIssuedTool), 0) == 0 AND SUM(st2.UndefinedState) > 0 then 1 else 0 end as undefinedToEmp
   FROM Tools t
   INNER JOIN Pockets p ON p.Id = t.PocketId
   LEFT JOIN ToolStatus ts ON ts.ToolID = t.ID
   LEFT JOIN StatusTypes st ON st.ID = ts.StatusID
   LEFT JOIN IssuedTools it ON it.ToolID = t.ID
   LEFT JOIN IssuedTools it2 ON it2.ToolID = t.ID AND it2.EmployeeId = @employeeId
   LEFT JOIN ToolStatus ts2 ON ts2.ToolID = t.ID AND ts2.EmployeeId = @employeeId
   LEFT JOIN StatusTypes st2 ON st2.ID = ts2.StatusID
   WHERE t.Deactivated = 0
   GROUP BY t.ID
   ) as toolState ON dd.DrawerNumber = toolState.dwr 
GROUP BY dd.DrawerNumber
";
            using (var command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));

                using (var dataReader = command.ExecuteReader())
                {
                    // The column indexes below follow the SELECT list order, so the list and these
                    // indexes must be changed together.
                    while (dataReader.Read())
                    {
                        var drawerNumber = Convert.ToInt32(dataReader[0]);
                        // Matches by drawer number over the whole sequence once for each row read.
                        var drawerState = drawerStates.FirstOrDefault(s => s.Id == drawerNumber);
                        if (drawerState != null)
                        {
                            drawerState.IsTrained = Convert.ToBoolean(dataReader[1]);
                            drawerState.HasIssuedToolsManagedOutOfBox = Convert.ToBoolean(dataReader[2]);
                            drawerState.HasAlertedTool = Convert.ToBoolean(dataReader[3]);
                            drawerState.HasIssuedTools = Convert.ToBoolean(dataReader[4]);
                            drawerState.EmployeeHasIssuedToolsManagedOutOfBox = Convert.ToBoolean(dataReader[5]);
                            drawerState.EmployeeHasAlertedTool = Convert.ToBoolean(dataReader[6]);
                            drawerState.EmployeeHasIssuedTools = Convert.ToBoolean(dataReader[7]);
                            // Column 8 is the undefined flag, so a tool whose status sets
                            // UndefinedState counts as needing verify or confirm.
                            drawerState.HasNeedsVerifyOrConfirmTools = Convert.ToBoolean(dataReader[8]);
                            drawerState.EmployeeHasNeedsVerifyOrConfirmTools = Convert.ToBoolean(dataReader[9]);
                            // A negative employee id marks the employee as not valid, while the
                            // other flags are still set from the query.
                            drawerState.EmployeeIsValid = employeeId >= 0;
                        }
                    }
                }
            }
        }

        public List<WcfDrawerData> GetListOfAll()
        {
            // Ordered by drawer number; an empty table yields an empty list, not null.
            using (var command = DalFactory.GetDbCommand("SELECT * FROM DrawerData ORDER BY DrawerNumber", mDbConnection))
            {
                using (var dr = command.ExecuteReader())
                {
                    var results = new List<WcfDrawerData>();
                    while (dr.Read())
                    {
                        results.Add(ExtractFromDataReader(dr));
                    }
                    return results;
                }
            }
        }

        /// <summary>
        /// Convert.ToDateTime throws on DBNull, so all four date columns must hold values for a row
        /// to be read.
        /// </summary>
        private static WcfDrawerData ExtractFromDataReader(DbDataReader dr)
        {
            return new WcfDrawerData
            {
                DrawerNumber = Convert.ToInt32(dr["DrawerNumber"]),
                ValidCameraTraining = Convert.ToBoolean(dr["ValidCameraTraining"]),
                CameraTrainingDateTime = Convert.ToDateTime(dr["CameraTrainingDateTime"]),
                ValidSignatureTraining = Convert.ToBoolean(dr["ValidSignatureTraining"]),
                FullSignatureTrainingDateTime = Convert.ToDateTime(dr["FullSignatureTrainingDateTime"]),
                HasIndividualSignatureTraining = Convert.ToBoolean(dr["HasIndividualSignatureTraining"]),
                IndividualSignatureTrainingDateTime = Convert.ToDateTime(dr["IndividualSignatureTrainingDateTime"]),
                BadScan = Convert.ToBoolean(dr["BadScan"]),
                BadScanDateTime = Convert.ToDateTime(dr["BadScanDateTime"])
            };
        }
    }
}
