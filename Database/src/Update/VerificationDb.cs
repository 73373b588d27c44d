/*
 * Manages rows in Verifications and their linked custom texts, and sets which verification a
 * MasterTools row uses for issue or for return. The connection-only constructor turns logging off
 * and lets the caller choose the key mode. The LogInfo constructor turns logging on, keeps the
 * employee and time for event rows and always uses database-generated IDs. Add, Update and Delete
 * each make a CustomTextDb per call and save or remove the text around the verification row.
 * AssignToMasterTools stages tool IDs in temporary tables, sets or clears the verify column on the
 * tools, can write one event per changed tool, and then drops the staging tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using Database.ChangeLogging;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;
using ToolControlSystem.Interfaces;

namespace Database.Update
{
    public class VerificationDb : IDbUpdaterFull<WcfVerification>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mSuppressLogs;
        /// <summary>
        /// This field and mLogTime are set only by the LogInfo constructor; they are read only on
        /// the logging path, which the other constructor switches off.
        /// </summary>
        private readonly int mResponsibleEmployeeId;
        private readonly DateTime mLogTime;

        private readonly bool mUseIdentityPK;

        /// <summary>
        /// Does not log deletions/updates/assignments
        /// </summary>
        public VerificationDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mSuppressLogs = true;
            this.mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        public VerificationDb(LogInfo logInformation)
        {
            mSuppressLogs = false;
            this.mDbConnection = logInformation.DbConnection;
            mResponsibleEmployeeId = logInformation.EmployeeId;
            mLogTime = logInformation.LogTime;

            // Logged instances always let the database generate verification IDs.
            mUseIdentityPK = true;
        }

        public void Add(WcfVerification verification)
        {
            CustomTextDb cDB = new CustomTextDb(mDbConnection, mUseIdentityPK);
            // The text is added first because its Id becomes @CustomTextID in the insert below.
            cDB.Add(verification.CustomText);

            using (DbCommand comm = DalFactory.GetDbCommand($@"INSERT INTO Verifications
            (
                {(mUseIdentityPK ? string.Empty : "ID, ")}
                CustomTextID,
                Name,
                Description,
                ImageUpdated,
                SoundUpdated,
                DualUserVerify,
                Options
            )
            {(mUseIdentityPK ? "OUTPUT INSERTED.ID" : string.Empty)}
            VALUES
            (
                {(mUseIdentityPK ? string.Empty : "@id, ")}
                @CustomTextID,
                @Name,
                @Description,
                @ImageUpdated,
                @SoundUpdated,
                @DualUserVerify,
                @Options
            );", mDbConnection))
            {
                comm.Parameters.Add(
                    DalFactory.GetDbParameter("@CustomTextID", SqlDbType.Int, verification.CustomText.Id));
                AddParams(comm, verification);

                if (!mUseIdentityPK)
                {
                    comm.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, verification.Id));
                    comm.ExecuteNonQuery();
                }
                else
                {
                    // The value from OUTPUT INSERTED.ID is written back so the caller's object
                    // carries the new key.
                    verification.Id = (int)comm.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// IDs are copied from the objects regardless of the key mode, and custom texts are not
        /// saved here; only CustomText.Id goes into each row. An empty list sends an empty table.
        /// </summary>
        public void Add(List<WcfVerification> verifications)
        {
            using (DataTable bulk = new DataTable())
            {
                bulk.Columns.Add("ID", typeof(int));
                bulk.Columns.Add("Name", typeof(string));
                bulk.Columns.Add("Description", typeof(string));
                bulk.Columns.Add("CustomTextID", typeof(int));
                bulk.Columns.Add("ImageUpdated", typeof(DateTime));
                bulk.Columns.Add("SoundUpdated", typeof(DateTime));
                bulk.Columns.Add("DualUserVerify", typeof(bool));
                bulk.Columns.Add("Options", typeof(int));


                for (int i = 0; i < verifications.Count; i++)
                {
                    bulk.Rows.Add(verifications[i].Id,
                                  verifications[i].Name,
                                  verifications[i].Description,
                                  verifications[i].CustomText.Id,
                                  verifications[i].ImageUpdated,
                                  verifications[i].SoundUpdated,
                                  verifications[i].DualUserVerify,
                                  verifications[i].Options);
                }

                DalFactory.BulkInsert(mDbConnection, "Verifications", bulk);
            }
        }

        /// <summary>
        /// Shared by Add and Update. Null ImageUpdated or SoundUpdated become DBNull so the column
        /// is stored as NULL. CustomTextID is left out here, so Update never relinks the text.
        /// </summary>
        private void AddParams(DbCommand comm, WcfVerification verification)
        {
            comm.Parameters.Add(DalFactory.GetDbParameter("@Name", SqlDbType.NVarChar, verification.Name));
            comm.Parameters.Add(DalFactory.GetDbParameter("@Description", SqlDbType.NVarChar, verification.Description));
            comm.Parameters.Add(DalFactory.GetDbParameter("@ImageUpdated", SqlDbType.DateTime, verification.ImageUpdated ?? (object)DBNull.Value));
            comm.Parameters.Add(DalFactory.GetDbParameter("@SoundUpdated", SqlDbType.DateTime, verification.SoundUpdated ?? (object)DBNull.Value));
            comm.Parameters.Add(DalFactory.GetDbParameter("@DualUserVerify", SqlDbType.Bit, verification.DualUserVerify));
            comm.Parameters.Add(DalFactory.GetDbParameter("@Options", SqlDbType.Int, verification.Options));
        }

        /// <summary>
        /// The verification row is rewritten first and then its text is updated through a fresh
        /// CustomTextDb; the CustomTextID link itself stays as stored.
        /// </summary>
        public void Update(WcfVerification verification)
        {
            using (DbCommand command = DalFactory.GetDbCommand(
                @"UPDATE Verifications
            SET
                Name = @Name,
                Description = @Description,
                ImageUpdated = @ImageUpdated,
                SoundUpdated = @SoundUpdated,
                DualUserVerify = @DualUserVerify,
                Options = @Options
            WHERE ID = @targetId"
                , mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, verification.Id));
                AddParams(command, verification);
                command.ExecuteNonQuery();
            }

            CustomTextDb cDb = new CustomTextDb(mDbConnection, mUseIdentityPK);
            cDb.Update(verification.CustomText);
        }

        public void Delete(WcfVerification verification)
        {
            // A missing CustomText is loaded by primary key so the linked text can be removed too;
            // if no row exists it stays null and the text step is skipped.
            if (verification.CustomText == null)
                verification.CustomText = new Database.Getters.WcfVerificationGetter(mDbConnection, null, null).GetByPrimaryKey(verification.Id)?.CustomText;

            using (DbCommand command = DalFactory.GetDbCommand("DELETE FROM Verifications WHERE ID = @targetId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, verification.Id));
                command.ExecuteNonQuery();
            }

            // The text is removed after the row that refers to it.
            if (verification.CustomText != null)
                (new CustomTextDb(mDbConnection, mUseIdentityPK)).Delete(verification.CustomText);
        }

        /// <summary>
        /// Returns events that were logged, unless logging is suppressed
        /// </summary>
        public List<WcfEventLog> AssignToMasterTools(WcfVerification verification, int[] masterToolIds, bool forIssue)
        {
            List<WcfEventLog> wcfEvents;

            // One row per requested master tool ID, staged into a temporary table so the SQL below
            // can join against the whole set at once.
            using (var table = new DataTable())
            {
                table.Columns.Add("MasterToolId", typeof(int));

                for (int i = 0; i < masterToolIds.Length; i++)
                {
                    table.Rows.Add(masterToolIds[i]);
                }

                // Both temporary tables are created before the bulk insert, which needs the target
                // table to exist. TempLog holds each changed tool with its old and new
                // verification ID.
                using (DbCommand command = DalFactory.GetDbCommand(DalFactory.CREATE_TEMP_TABLE + @"TempMasterToolIds
                (
                    MasterToolId   int
                );
                " + DalFactory.CREATE_TEMP_TABLE + "TempLog" + @"
                (
                    MasterToolId        int,
                    VerificationIdWas   int,
                    VerificationIdIs    int
                );", mDbConnection))
                {
                    command.ExecuteNonQuery();
                }

                DalFactory.BulkInsert(mDbConnection, DalFactory.TEMP_TABLE_PREFIX + "TempMasterToolIds", table);
            }


            //Set the verification id to the used verify if it is to be assigned to those tools
            //Otherwise, remove that verification from those tools
            if (DalFactory.SupportsMerge)
            {
                int numberOfChanges;

                // One of two fixed column names, formatted into the SQL because a column cannot be
                // passed as a parameter.
                string usedVerify = forIssue ? "IssueVerify" : "ReturnVerify";

                // Listed tools whose column is NULL or holds another ID are set to this
                // verification. Tools not in the list that hold it are set to NULL, and tools that
                // already hold it are left alone and produce no row. For example, with tools {5,
                // 7} and verification 3: tool 5 holding 2 gives (5, 2, 3), tool 7 holding 3 gives
                // nothing, and unlisted tool 9 holding 3 gives (9, 3, NULL).
                using (DbCommand command = DalFactory.GetDbCommand(
                string.Format(@"MERGE MasterTools AS mt
                USING
                (SELECT MasterToolId FROM #TempMasterToolIds) AS Source
                    ON (mt.Id = Source.MasterToolId)
                    WHEN MATCHED AND (mt.{0} IS NULL OR mt.{0} <> @verificationId) THEN
                        Update SET {0} = @verificationId
                    WHEN NOT MATCHED BY SOURCE AND mt.{0} = @verificationId THEN 
                        Update SET {0} = NULL
  
                    OUTPUT
                    COALESCE (INSERTED.Id, DELETED.Id) MasterToolId,
                    DELETED.{0} VerificationIdWas,
                    INSERTED.{0} VerificationIdIs
                    INTO #TempLog;", usedVerify), mDbConnection))
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@verificationId", SqlDbType.Int, verification.Id));

                    // The affected-row count is used only to size the event list.
                    numberOfChanges = command.ExecuteNonQuery();
                }

                //Logging
                if (!mSuppressLogs)
                {
                    wcfEvents = new List<WcfEventLog>(numberOfChanges);
                    // Each TempLog row becomes one EventLog row whose Data is old name, change
                    // symbol, new name. The left joins yield NULL for a missing side, which
                    // COALESCE turns into the empty symbol, so (9, 3, NULL) becomes the name of
                    // verification 3 followed by the change symbol and the empty symbol. OUTPUT
                    // INSERTED.* returns the new rows so they can be read back as events.
                    using (DbCommand comm = DalFactory.GetDbCommand(@"
INSERT INTO EventLog (
   EventTime
  ,ActionId
  ,EmployeeId
  ,ParentSourceId
  ,DataType
  ,DataIdIs
  ,Data
)
OUTPUT
   INSERTED.*
SELECT
   @time
  ,@actionId
  ,@employeeId
  ,@parentSourceId
  ,@dataType
  ,temp.MasterToolId
  ,COALESCE(vWas.Name, @emptySymbol) + @changeSymbol + COALESCE(vIs.Name, @emptySymbol)
FROM #TempLog temp
LEFT JOIN Verifications AS vWas ON temp.VerificationIdWas = vWas.ID
LEFT JOIN Verifications AS vIS ON temp.VerificationIdIs = vIS.ID", mDbConnection))
                    {
                        comm.Parameters.Add(DalFactory.GetDbParameter("@time", SqlDbType.DateTime, mLogTime));
                        comm.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, mResponsibleEmployeeId));
                        // Every event is filed under the root location rather than a specific
                        // device location.
                        comm.Parameters.Add(DalFactory.GetDbParameter("@parentSourceId", SqlDbType.Int, EventLog.ROOT_LOCATION_ID));
                        // Issue and return verification each have their own action.
                        comm.Parameters.Add(DalFactory.GetDbParameter("@actionId", SqlDbType.Int, forIssue ? (int)LogActions.MasterToolIssueVerifyChanged : (int)LogActions.MasterToolReturnVerifyChanged));
                        comm.Parameters.Add(DalFactory.GetDbParameter("@dataType", SqlDbType.Int, (int)EventLogDataTypes.MasterTool));
                        comm.Parameters.Add(DalFactory.GetDbParameter("@changeSymbol", SqlDbType.NVarChar, EventLog.CHANGE_SYMBOL));

                        comm.Parameters.Add(DalFactory.GetDbParameter("@emptySymbol", SqlDbType.NVarChar, EventLog.EMPTY_SYMBOL));

                        using (DbDataReader dr = comm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Each returned EventLog row is turned into a WcfEventLog for the
                                // caller.
                                wcfEvents.Add(EventLogDb.ReadEventLogFromSqlDataReader(dr));
                            }
                        }
                    }
                }
                else
                {
                    // With logging suppressed the changes are still made, but no events are
                    // written or returned.
                    wcfEvents = new List<WcfEventLog>();
                }
            }
            else
            {
                if (!mSuppressLogs)
                {
                    throw new NotImplementedException();
                }

                wcfEvents = new List<WcfEventLog>(0);

                string usedVerify = forIssue ? "IssueVerify" : "ReturnVerify";

                // The first UPDATE sets the column on every listed tool, including ones that
                // already hold this ID. The second clears it on unlisted tools that hold it. The
                // two sets do not overlap, so their order does not change the result.
                using (DbCommand command = DalFactory.GetDbCommand(
                    string.Format(@"UPDATE MasterTools
                    SET {0} = (SELECT @verificationId)
                    WHERE EXISTS (
                        SELECT 1 FROM TempMasterToolIds
                        WHERE MasterTools.Id = TempMasterToolIds.MasterToolId);

                    UPDATE MasterTools
                    SET {0} = NULL
                        WHERE {0} = @verificationId
                            AND NOT EXISTS (
                                SELECT 1 FROM TempMasterToolIds
                                WHERE MasterTools.Id = TempMasterToolIds.MasterToolId);", usedVerify)
                    , mDbConnection))
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@verificationId", SqlDbType.Int, verification.Id));
                    command.ExecuteNonQuery();
                }
            }

            // Both staging tables are dropped on either path, so the method can run again on the
            // same connection.
            using (DbCommand comm = DalFactory.GetDbCommand(
                @"DROP TABLE " + DalFactory.TEMP_TABLE_PREFIX + @"TempLog;
                DROP TABLE " + DalFactory.TEMP_TABLE_PREFIX + "TempMasterToolIds;", mDbConnection))
            {
                comm.ExecuteNonQuery();
            }

            return wcfEvents;
        }

        /// <summary>
        /// Clears the name field of any verifications where the name is already in use by a verification
        /// with a different ID
        /// </summary>
        public void ClearUniqueFieldsNotAssignedToId(int id, string name)
        {
            // Each other verification with this name gets the placeholder prefix plus the passed
            // id, not its own ID. For example, id 12 and name "A" rename row 4 named "A" to the
            // prefix followed by 12. A null name matches no row under standard NULL comparison, so
            // nothing changes.
            using (DbCommand comm = DalFactory.GetDbCommand(@"UPDATE Verifications SET Name = ('VERIFICATIONS_TEMP_PLACEHOLDER_4291_' + CAST(@id AS nvarchar)) WHERE Name = @name AND ID <> @id",
                mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                comm.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name ?? (object)DBNull.Value));

                comm.ExecuteNonQuery();
            }
        }

    }
}
