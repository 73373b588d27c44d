/*
 * Stores user-defined fields in UserDefinedFields, each linked by NameTextID to a name text that a
 * CustomTextDb saves on the same connection with the same key mode. The single Add saves the name
 * text first and then inserts the field row. The row either carries the item's own ID or gets a
 * database-generated ID that is written back to the item. The bulk Add sends every row in one
 * DataTable and leaves the name texts alone. Update changes only the name text. Delete removes the
 * field row first and then its text, loading the text when the item lacks it.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class UserDefinedFieldDb : IDbUpdaterFull<WcfUserDefinedField>
    {
        private readonly DbConnection mDbConnection;
        private readonly CustomTextDb mCustomTextDb;
        private readonly bool mUseIdentityPK;

        public UserDefinedFieldDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
            mCustomTextDb = new CustomTextDb(dbConnection, useIdentityPK);
        }

        public void Add(WcfUserDefinedField item)
        {
            // AddParameters reads NameText.Id below, so the text is saved before the field row
            // that refers to it.
            mCustomTextDb.Add(item.NameText);

            using (DbCommand comm = DalFactory.GetDbCommand($@"INSERT INTO UserDefinedFields
            (
                {(mUseIdentityPK ? string.Empty : "ID, ")}                
                TargetTable,
                DataType,
                NameTextID
            )
            {(mUseIdentityPK ? "OUTPUT INSERTED.ID" : string.Empty)}
            VALUES
            (
                {(mUseIdentityPK ? string.Empty : "@ID, ")}
                @TargetTable,
                @DataType, 
                @NameTextID
            )
            ", mDbConnection))
            {

                AddParameters(comm, item);

                if (!mUseIdentityPK)
                {
                    comm.Parameters.Add(DalFactory.GetDbParameter("@ID", SqlDbType.Int, item.ID));
                    comm.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar returns the single OUTPUT INSERTED.ID value, which is cast and
                    // copied back so the caller sees the new key.
                    item.ID = (int)comm.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Each item's ID is copied as it stands whatever mUseIdentityPK is set to, and only
        /// NameText.Id is taken from the text, which is not saved here. An empty list sends an
        /// empty table.
        /// </summary>
        public void Add(List<WcfUserDefinedField> items)
        {
            using (DataTable bulk = new DataTable())
            {
                bulk.Columns.Add("ID", typeof(int));
                bulk.Columns.Add("TargetTable", typeof(int));
                bulk.Columns.Add("DataType", typeof(int));
                bulk.Columns.Add("NameTextID", typeof(int));


                for (int i = 0; i < items.Count; i++)
                {
                    bulk.Rows.Add(items[i].ID,
                                  items[i].TargetTable,
                                  items[i].DataType,
                                  items[i].NameText.Id);
                }

                DalFactory.BulkInsert(mDbConnection, "UserDefinedFields", bulk);
            }
        }

        /// <summary>
        /// Only the linked text changes; TargetTable and DataType of an existing row are never
        /// rewritten by this method.
        /// </summary>
        public void Update(WcfUserDefinedField item)
        {
            mCustomTextDb.Update(item.NameText);
        }

        private void AddParameters(DbCommand command, WcfUserDefinedField item)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@TargetTable", SqlDbType.Int, item.TargetTable));
            command.Parameters.Add(DalFactory.GetDbParameter("@DataType", SqlDbType.Int, item.DataType));
            command.Parameters.Add(DalFactory.GetDbParameter("@NameTextID", SqlDbType.Int, item.NameText.Id));
        }

        public void Delete(WcfUserDefinedField item)
        {
            // Without NameText the linked text could not be deleted, so it is loaded by primary
            // key. If no field has that ID, item2 is null and the text step below is skipped.
            if (item.NameText == null)
            {
                WcfUserDefinedField item2 = new Getters.WcfUserDefinedFieldGetter(mDbConnection, null, null).GetByPrimaryKey(item.ID);
                item.NameText = item2?.NameText;
            }

            using (DbCommand comm = DalFactory.GetDbCommand("DELETE FROM UserDefinedFields WHERE ID = @targetId", mDbConnection))
            {
                comm.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, item.ID));
                comm.ExecuteNonQuery();
            }

            // The text goes after the field row, because that row points at it through NameTextID.
            if (item.NameText != null)
            {
                mCustomTextDb.Delete(item.NameText);
            }
        }
    }
}
