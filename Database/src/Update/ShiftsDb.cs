/*
 * Writes and edits rows of the Shifts table, and moves every employee on one shift to another
 * while optionally recording each move in the event log. The constructor chosen fixes the
 * behaviour. The connection-only constructor turns logging off and lets the caller choose whether
 * IDs come from the database. The LogInfo constructor turns logging on and always takes IDs from
 * the database. Add and Update share AddParameters for the four data fields.
 * SwapShiftForAllEmployees runs a fixed sequence: create a temp table, update with capture, insert
 * the log rows, drop the table.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Database.ChangeLogging;
using System;
using System.Data;

namespace Database.Update
{
    public class ShiftsDb : IDbUpdaterFull<WcfShift>
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// This is true when the object is built from a bare connection. It gates the temp table,
        /// the OUTPUT capture and the EventLog insert in SwapShiftForAllEmployees.
        /// </summary>
        private readonly bool mSuppressLogs;
        /// <summary>
        /// Stored as the acting employee on each log row. It is -1 when logging is off, and then it
        /// is never read.
        /// </summary>
        private readonly int mResponsibleEmployeeId;
        /// <summary>
        /// The connection-only constructor leaves this at default(DateTime). Only the logging path
        /// reads it.
        /// </summary>
        private readonly DateTime mLogTime;
        /// <summary>
        /// When true, the database assigns Shifts.ID and Add reads it back. When false, the
        /// caller's shift.Id is inserted as given.
        /// </summary>
        private readonly bool mUseIdentityPK;

        /// <summary>
        /// Create shifts database connection without logignfo, will not produce any logs, both add or edit.
        /// </summary>
        /// <param name="dbConnection"></param>
        public ShiftsDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mSuppressLogs = true;
            mResponsibleEmployeeId = -1;
            mUseIdentityPK = useIdentityPK;
        }

        public ShiftsDb(LogInfo logInformation)
        {
            mSuppressLogs = false;
            mDbConnection = logInformation.DbConnection;
            mResponsibleEmployeeId = logInformation.EmployeeId;
            mLogTime = logInformation.LogTime;
            // This constructor always uses database-generated IDs, so a shift added through it
            // never keeps a caller-chosen Id.
            mUseIdentityPK = true;
        }

        public void Add(WcfShift shift)
        {
            int shiftId;

            // The SQL is built from two switches on mUseIdentityPK. With identity off, the ID
            // column and @id are added. With it on, OUTPUT INSERTED.ID makes the statement return
            // the new key as a single value.
            using (var command = DalFactory.GetDbCommand(@"INSERT INTO Shifts
            (
                " + (mUseIdentityPK ? String.Empty : "ID, ") + @"
                Name,
                StartTime,
                EndTime,
                DayCode
            )
            " + (mUseIdentityPK ? "OUTPUT INSERTED.ID" : string.Empty) + @"
            VALUES
            (
                " + (mUseIdentityPK ? String.Empty : "@id, ") + @"
                @name,
                @startTime,
                @endTime,
                @dayCode
            )", mDbConnection))
            {
                AddParameters(command, shift);
                // Without identity there is no result set, so ExecuteNonQuery is enough. @id must
                // be bound before the command runs.
                if (!mUseIdentityPK)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, shift.Id));
                    command.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar returns the first column of the OUTPUT row, and the cast
                    // expects an int key. The new Id is then written back into the caller's
                    // object.
                    shiftId = (int)command.ExecuteScalar();

                    shift.Id = shiftId;
                }
            }
        }

        public void Add(List<WcfShift> shifts)
        {
            using (DataTable dt = new DataTable())
            {
                // The ID column is included whatever mUseIdentityPK says, so the list insert
                // carries each shift's own Id value.
                dt.Columns.Add("ID", typeof(int));
                dt.Columns.Add("Name", typeof(string));
                dt.Columns.Add("StartTime", typeof(int));
                dt.Columns.Add("EndTime", typeof(int));
                dt.Columns.Add("DayCode", typeof(int));

                for (int i = 0; i < shifts.Count; i++)
                {
                    dt.Rows.Add(shifts[i].Id,
                        shifts[i].Name,
                        shifts[i].StartTime,
                        shifts[i].EndTime,
                        shifts[i].DayCode);
                }
                DalFactory.BulkInsert(mDbConnection, @"Shifts", dt);
            }
        }

        public void Update(WcfShift shift)
        {
            using (var command = DalFactory.GetDbCommand(@"UPDATE Shifts
            SET
                Name = @name,
                StartTime = @startTime,
                EndTime = @endTime,
                DayCode = @dayCode
            WHERE ID = @targetId", mDbConnection))
            {
                AddParameters(command, shift);
                // The row to change is chosen by the object's own Id through @targetId. The ID
                // column itself is not in the SET list.
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, shift.Id));

                command.ExecuteNonQuery();
            }
        }


        public void Delete(WcfShift shift)
        {
            // Deletes rows whose ID matches. An unknown ID simply affects no rows.
            using (var command = DalFactory.GetDbCommand(@"DELETE FROM Shifts WHERE ID = @targetId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, shift.Id));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Used to clear unique fields that are not assigned to the id i.e 
        /// when you edit the name, there may be a name already existing 
        /// this clears the name but retains the shift.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        public void ClearUniqueFieldsNotAssignedToId(int id, string name)
        {
            // Any other shift that holds the wanted name is renamed to the placeholder prefix plus
            // the id being edited. For example, id 7 gives SHIFTS_TEMP_PLACEHOLDER_4291_7, which
            // frees the name for shift 7. The ID <> @id condition leaves the edited shift
            // untouched.
            using (var command = DalFactory.GetDbCommand(@"UPDATE Shifts SET Name = ('SHIFTS_TEMP_PLACEHOLDER_4291_' + CAST(@id AS nvarchar)) WHERE Name = @name AND ID <> @id", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                // A null name is sent as DBNull. In SQL, NULL = NULL is not true, so that case
                // renames no rows.
                command.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name ?? (object)DBNull.Value));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Swaps all assigned shifts for all users from shift a to shift b. TargetShift can be null
        /// </summary>
        /// <param name="oldshiftId"></param>
        /// <param name="newShift"></param>
        public List<WcfEventLog> SwapShiftForAllEmployees(int oldshiftId, int? newShift)
        {
            List<WcfEventLog> combinedEmployeeIds;
            int mRowsAdded;

            if (!mSuppressLogs)
            {
                // The temp table must exist before the UPDATE below, because its OUTPUT clause
                // writes into it. A # table lasts only for the connection's session.
                using (var command = DalFactory.GetDbCommand(DalFactory.CREATE_TEMP_TABLE + "TempLog (EmployeeId int);", mDbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // The OUTPUT clause is added only when logging, and it captures the Id of each
            // employee moved. @newShiftId may be DBNull, which leaves those employees with no
            // shift.
            using (var command = DalFactory.GetDbCommand(@"UPDATE Employees SET ShiftId = @newShiftId
                " + (!mSuppressLogs ? @"
                OUTPUT DELETED.Id EmployeeId INTO #TempLog
                " : string.Empty) + @"
                WHERE Employees.ShiftId = @oldShiftId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@oldShiftId", SqlDbType.Int, oldshiftId));
                command.Parameters.Add(DalFactory.GetDbParameter("@newShiftId", SqlDbType.Int, newShift ?? (object)DBNull.Value));

                // The affected-row count is used only to presize the result list.
                mRowsAdded = command.ExecuteNonQuery();
            }

            if (!mSuppressLogs)
            {
                combinedEmployeeIds = new List<WcfEventLog>(mRowsAdded);

                // Inserts one EventLog row for each captured employee, and OUTPUT INSERTED.*
                // returns those rows for mapping. The INNER JOIN on the old shift means nothing is
                // logged if that shift row is absent. The LEFT JOIN lets a null new shift appear
                // as the empty symbol, so Data reads old name, change symbol, then new name or
                // empty symbol.
                using (var command = DalFactory.GetDbCommand(
                @"INSERT INTO EventLog (
   EventTime
  ,ActionId
  ,EmployeeId
  ,AffectedEmployeeId
  ,ParentAffEmpId   
  ,DataType
  ,DataIdWas
  ,DataIdIs
  ,Data)
OUTPUT
    INSERTED.*
SELECT
   @time
  ,@logActionId
  ,@employeeId
  ,temp.EmployeeId
  ,emp.HomeLocationId
  ,@dataType
  ,@oldShiftId
  ,@newShiftId
  ,ShiftsOld.Name + @changeSymbol + COALESCE(ShiftsNew.Name, @emptySymbol)
FROM #TempLog temp
INNER JOIN Shifts ShiftsOld ON ShiftsOld.Id = @oldShiftId
LEFT JOIN Shifts ShiftsNew ON ShiftsNew.Id = @newShiftId
INNER JOIN Employees emp ON emp.Id = temp.EmployeeId", mDbConnection))
                {
                    // All rows share the one timestamp and acting employee taken from the LogInfo
                    // at construction.
                    command.Parameters.Add(DalFactory.GetDbParameter("@time", SqlDbType.DateTime, mLogTime));
                    command.Parameters.Add(DalFactory.GetDbParameter("@logActionId", SqlDbType.Int, 10265));
                    command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, mResponsibleEmployeeId));
                    command.Parameters.Add(DalFactory.GetDbParameter("@dataType", SqlDbType.Int, EventLogDataTypes.ShiftID));
                    command.Parameters.Add(DalFactory.GetDbParameter("@oldShiftId", SqlDbType.Int, oldshiftId));
                    // The nullable value is handled the same way as in the UPDATE, so DataIdIs
                    // records exactly what was written.
                    command.Parameters.Add(DalFactory.GetDbParameter("@newShiftId", SqlDbType.Int, newShift ?? (object)DBNull.Value));
                    command.Parameters.Add(DalFactory.GetDbParameter("@changeSymbol", SqlDbType.NVarChar, EventLog.CHANGE_SYMBOL));
                    command.Parameters.Add(DalFactory.GetDbParameter("@emptySymbol", SqlDbType.NVarChar, EventLog.EMPTY_SYMBOL));
                    using (var dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Each returned row is mapped by
                            // EventLogDb.ReadEventLogFromSqlDataReader and collected for the
                            // caller.
                            combinedEmployeeIds.Add(EventLogDb.ReadEventLogFromSqlDataReader(dr));
                        }
                    }
                }
            }
            else
            {
                // With logging off, the method returns an empty list rather than null.
                combinedEmployeeIds = new List<WcfEventLog>(0);
            }

            if (!mSuppressLogs)
            {
                // Dropping the temp table lets a later call on the same connection create it again
                // under the same name.
                using (var command = DalFactory.GetDbCommand("DROP TABLE " + DalFactory.TEMP_TABLE_PREFIX + @"TempLog;", mDbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }

            return combinedEmployeeIds;
        }

        private void AddParameters(DbCommand command, WcfShift shift)
        {
            // Binds the four data fields shared by Add and Update. Each caller adds its own key
            // parameter, because Add names it @id and Update names it @targetId.
            command.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, shift.Name));
            command.Parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.Int, shift.StartTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@endTime", SqlDbType.Int, shift.EndTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@dayCode", SqlDbType.Int, shift.DayCode));
        }

    }
}
