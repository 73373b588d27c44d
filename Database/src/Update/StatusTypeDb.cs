/*
 * Stores status types, whose display name and abbreviation are separate custom-text rows
 * referenced by ID. The order of writes follows those references. The texts are added before the
 * status row that points at them, and on delete the status row is removed first and its texts
 * after. A CustomTextDb built on the same connection and identity setting handles the text rows.
 * AddParams binds every column except the two text IDs, which each caller supplies from its own
 * source. In both the single and bulk paths, three stored flags are derived from one Behavior
 * value through StatusTypeBehaviorsHelper.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using System.Data;
using Database.Getters;

namespace Database.Update
{
    public class StatusTypeDb : IDbUpdater<WcfStatusType>, IDbUpdaterBulk<WcfStatusType>, IDbDelete<WcfStatusType>
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// Created in the constructor with the same connection and identity choice, so text rows
        /// and status rows share one connection.
        /// </summary>
        private readonly CustomTextDb mCustomTextDb;

        /// <summary>
        /// This decides whether Add reads the stored key back through OUTPUT INSERTED.ID. It is
        /// also passed on to the text helper.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public StatusTypeDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
            mCustomTextDb = new CustomTextDb(dbConnection, mUseIdentityPK);
        }

        public void Add(WcfStatusType statusType)
        {
            // Adding status type
            mCustomTextDb.Add(statusType.NameText);
            // Both texts are added before the INSERT, so their rows exist before the status row
            // refers to them. The two text IDs bound below are read from the text objects after
            // these calls.
            mCustomTextDb.Add(statusType.AbbrevText);

            // The ID column and @StatusTypeID are always present. With mUseIdentityPK, the OUTPUT
            // INSERTED.ID clause is added so that ExecuteScalar can read back the stored key.
            using (var command = DalFactory.GetDbCommand(@"INSERT INTO StatusTypes
            (
                ID,
                NameTextID,
                AbbrevTextID,
                Background,
                SupportedDevices,
                Protected,
                GenerateWarning,
                GenerateAlert,
                HideIssuedTool,
                ReturnClearPrompt,
                BlockSetPresent,
                AndonCustomBehavior,
                UndefinedState,
                IssueLockOut
            )

            " + (mUseIdentityPK ? @"
            OUTPUT INSERTED.ID
            " : string.Empty) + @"

            VALUES
            (
                @StatusTypeID,
                @NameTextID,
                @AbbrevTextID,
                @Background,
                @SupportedDevices,
                @Protected,
                @GenerateWarning,
                @GenerateAlert,
                @HideIssuedTool,
                @ReturnClearPrompt,
                @BlockSetPresent,
                @AndonCustomBehavior,
                @UndefinedState,
                @IssueLockOut
            );", mDbConnection))
            {
                AddParams(command, statusType);
                // The text IDs are bound here and not in AddParams, because UpdateSpecial takes
                // them from the previous object instead.
                command.Parameters.Add(DalFactory.GetDbParameter("@NameTextID", SqlDbType.Int, statusType.NameText.Id));
                command.Parameters.Add(DalFactory.GetDbParameter("@AbbrevTextID", SqlDbType.Int, statusType.AbbrevText.Id));

                if (mUseIdentityPK)
                {
                    // The key returned by OUTPUT is written back into the caller's object.
                    statusType.Id = (int)command.ExecuteScalar();
                }
                else
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Add(List<WcfStatusType> types)
        {
            using (DataTable dt = new DataTable())
            {
                // The column order and types follow the INSERT statement. The three behaviour
                // flags are expanded from Behavior just as AddParams does, so both paths store the
                // same values.
                dt.Columns.Add("ID", typeof(int));
                dt.Columns.Add("NameTextID", typeof(int));
                dt.Columns.Add("AbbrevTextID", typeof(int));
                dt.Columns.Add("Background", typeof(string));
                dt.Columns.Add("SupportedDevices", typeof(int));
                dt.Columns.Add("Protected", typeof(bool));
                dt.Columns.Add("GenerateWarning", typeof(bool));
                dt.Columns.Add("GenerateAlert", typeof(bool));
                dt.Columns.Add("HideIssuedTool", typeof(bool));
                dt.Columns.Add("ReturnClearPrompt", typeof(bool));
                dt.Columns.Add("BlockSetPresent", typeof(bool));
                dt.Columns.Add("AndonCustomBehavior", typeof(int));
                dt.Columns.Add("UndefinedState", typeof(bool));
                dt.Columns.Add("IssueLockOut", typeof(int));

                for (int i = 0; i < types.Count; i++)
                {
                    // The text rows are not inserted here; only their Id values are copied. Each
                    // item therefore needs non-null NameText and AbbrevText.
                    dt.Rows.Add(types[i].Id,
                        types[i].NameText.Id,
                        types[i].AbbrevText.Id,
                        types[i].Background,
                        types[i].SupportedDevices,
                        types[i].Protected,
                        StatusTypeBehaviorsHelper.GetGenerateWarning(types[i].Behavior),
                        StatusTypeBehaviorsHelper.GetGenerateAlert(types[i].Behavior),
                        StatusTypeBehaviorsHelper.GetHideToolStatus(types[i].Behavior),
                        types[i].ReturnClearPrompt,
                        types[i].BlockSetPresent,
                        types[i].AndonCustomBehavior,
                        types[i].UndefinedState,
                        types[i].IssueLockOut);
                }
                DalFactory.BulkInsert(mDbConnection, @"StatusTypes", dt);
            }
        }

        // create parameters for the statusType: used the by the Add or Edit methods of the statustype module
        private void AddParams(DbCommand command, WcfStatusType statusType)
        {

            // Background is bound as Char and the booleans as Bit. Each caller binds the two text
            // IDs itself.
            command.Parameters.Add(DalFactory.GetDbParameter("@StatusTypeID", SqlDbType.Int, statusType.Id));
            command.Parameters.Add(DalFactory.GetDbParameter("@Background", SqlDbType.Char, statusType.Background));
            command.Parameters.Add(DalFactory.GetDbParameter("@SupportedDevices", SqlDbType.Int, statusType.SupportedDevices));
            command.Parameters.Add(DalFactory.GetDbParameter("@Protected", SqlDbType.Bit, statusType.Protected));
            // GenerateWarning, GenerateAlert and HideIssuedTool have no fields of their own on the
            // object. Each is computed from the single Behavior value.
            command.Parameters.Add(DalFactory.GetDbParameter("@GenerateWarning", SqlDbType.Bit, StatusTypeBehaviorsHelper.GetGenerateWarning(statusType.Behavior)));
            command.Parameters.Add(DalFactory.GetDbParameter("@GenerateAlert", SqlDbType.Bit, StatusTypeBehaviorsHelper.GetGenerateAlert(statusType.Behavior)));
            command.Parameters.Add(DalFactory.GetDbParameter("@HideIssuedTool", SqlDbType.Bit, StatusTypeBehaviorsHelper.GetHideToolStatus(statusType.Behavior)));
            command.Parameters.Add(DalFactory.GetDbParameter("@ReturnClearPrompt", SqlDbType.Bit, statusType.ReturnClearPrompt));
            command.Parameters.Add(DalFactory.GetDbParameter("@BlockSetPresent", SqlDbType.Bit, statusType.BlockSetPresent));
            command.Parameters.Add(DalFactory.GetDbParameter("@AndonCustomBehavior", SqlDbType.Int, statusType.AndonCustomBehavior));
            command.Parameters.Add(DalFactory.GetDbParameter("@UndefinedState", SqlDbType.Bit, statusType.UndefinedState));
            command.Parameters.Add(DalFactory.GetDbParameter("@IssueLockOut", SqlDbType.Int, statusType.IssueLockOut));
        }

        /// <summary>
        /// Applies update over the stored state held in previous. Changes to previous's text IDs
        /// are made on the caller's object, and previous then supplies the IDs that are written.
        /// </summary>
        public void UpdateSpecial(WcfStatusType update, WcfStatusType previous)
        {
            if (update.AbbrevText != null)
            {
                // A text whose Id differs from the stored one is treated as new. It is added, and
                // previous takes its Id, so the UPDATE below binds the new ID. For example, a
                // stored Id of 12 and an incoming Id of 0 lead to an Add, and previous then holds
                // whatever Id the text has afterwards.
                if (update.AbbrevText.Id != previous.AbbrevText.Id)
                {
                    mCustomTextDb.Add(update.AbbrevText);
                    previous.AbbrevText.Id = update.AbbrevText.Id;
                }
            }

            if (update.NameText != null)
            {
                // The name text follows the same rule as the abbreviation above.
                if (update.NameText.Id != previous.NameText.Id)
                {
                    mCustomTextDb.Add(update.NameText);
                    previous.NameText.Id = update.NameText.Id;
                }
            }

            using (var command = DalFactory.GetDbCommand(@"UPDATE StatusTypes
            SET
                Background = @Background,
                NameTextID = @NameTextID,                
                AbbrevTextID = @AbbrevTextID,
                SupportedDevices = @SupportedDevices,
                Protected = @Protected,
                GenerateWarning = @GenerateWarning,
                GenerateAlert = @GenerateAlert,
                HideIssuedTool = @HideIssuedTool,
                ReturnClearPrompt = @ReturnClearPrompt,
                BlockSetPresent = @BlockSetPresent,
                AndonCustomBehavior = @AndonCustomBehavior,
                UndefinedState = @UndefinedState,
                IssueLockOut = @IssueLockOut
            WHERE ID = @StatusTypeID", mDbConnection))
            {
                AddParams(command, update);
                // Both IDs come from previous, which now holds either the unchanged IDs or those
                // of newly added texts. If a text in update was null, its stored ID is kept.
                command.Parameters.Add(DalFactory.GetDbParameter("@NameTextID", SqlDbType.Int, previous.NameText.Id));
                command.Parameters.Add(DalFactory.GetDbParameter("@AbbrevTextID", SqlDbType.Int, previous.AbbrevText.Id));

                command.ExecuteNonQuery();
            }

            // The text contents are updated after the row, including a text that was just added
            // above. A null text in update is left as it is.
            if (update.NameText != null)
            {
                mCustomTextDb.Update(update.NameText);
            }

            if (update.AbbrevText != null)
            {
                mCustomTextDb.Update(update.AbbrevText);
            }
        }

        public void Delete(WcfStatusType statusType)
        {
            // If either text is missing, the stored record is fetched so that its text rows can be
            // removed too. If no record is found, both texts become null and only the status row
            // is deleted.
            if (statusType.NameText == null || statusType.AbbrevText == null)
            {
                WcfStatusType foundStatusType = new WcfStatusTypeGetter(mDbConnection, null, null).GetByPrimaryKey(statusType.Id);

                statusType.NameText = foundStatusType?.NameText;
                statusType.AbbrevText = foundStatusType?.AbbrevText;
            }

            // The status row is removed first and the text rows after, the reverse of the order
            // used in Add.
            using (var command = DalFactory.GetDbCommand(@"DELETE FROM StatusTypes WHERE ID = @targetId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, statusType.Id));

                command.ExecuteNonQuery();
            }

            // Each text row is deleted only if it is known, either passed in or found by the
            // lookup above.
            if (statusType.NameText != null)
            {
                mCustomTextDb.Delete(statusType.NameText);
            }

            if (statusType.AbbrevText != null)
            {
                mCustomTextDb.Delete(statusType.AbbrevText);
            }
        }
    }
}
