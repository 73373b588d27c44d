/*
 * Persists maintenance types, each owning a custom-text record stored alongside its
 * MaintenanceTypes row. A single insert adds the text through CustomTextDb first and then stores
 * the text's Id in CustomTextID. Update changes only the text, and Delete removes the row and then
 * its text, loading the text first when the object arrives without it. The list overload
 * bulk-copies rows straight into MaintenanceTypes and writes no custom text.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class MaintenanceTypeDb : IDbUpdaterFull<WcfMaintenanceType>
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// When true, the database generates IDs and Add writes the new key back onto the object;
        /// when false, the caller's Id is inserted. The same flag is handed to every CustomTextDb
        /// created here.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public MaintenanceTypeDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        public void Add(WcfMaintenanceType maintenanceType)
        {
            // The text is added before the row, so the CustomText.Id bound below is whatever it
            // holds after this call returns.
            var customTextDb = new CustomTextDb(mDbConnection, mUseIdentityPK);
            customTextDb.Add(maintenanceType.CustomText);

            string query = $@"INSERT INTO MaintenanceTypes
            (
                {(mUseIdentityPK ? string.Empty : "ID, ")}
                CustomTextID
            )
            {(mUseIdentityPK ? "OUTPUT INSERTED.ID" : string.Empty)}
            VALUES
            (
                {(mUseIdentityPK ? string.Empty : "@id, ")}
                @CustomTextID
            )";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@CustomTextID", SqlDbType.Int, maintenanceType.CustomText.Id));

                if (!mUseIdentityPK)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, maintenanceType.Id));
                    command.ExecuteNonQuery();
                }
                else
                {
                    // OUTPUT INSERTED.ID makes ExecuteScalar return the generated key, which is
                    // cast to int and stored on the object.
                    maintenanceType.Id = (int)command.ExecuteScalar();
                }
            }
        }

        public void Add(List<WcfMaintenanceType> types)
        {
            using (var dataTable = new DataTable())
            {
                dataTable.Columns.Add("ID", typeof(int));
                dataTable.Columns.Add("CustomTextID", typeof(int));

                for (var i = 0; i < types.Count; i++)
                {
                    // Each row takes the caller's Id for the ID column, whatever the identity flag
                    // says.
                    dataTable.Rows.Add(types[i].Id, types[i].CustomText.Id);
                }

                DalFactory.BulkInsert(mDbConnection, "MaintenanceTypes", dataTable);
            }

        }

        public void Update(WcfMaintenanceType maintenanceType)
        {
            var customTextDb = new CustomTextDb(mDbConnection, mUseIdentityPK);
            // Only the custom text is rewritten; no UPDATE runs against MaintenanceTypes itself.
            customTextDb.Update(maintenanceType.CustomText);
        }

        public void Delete(WcfMaintenanceType maintenanceType)
        {
            // A missing text is looked up by primary key while the row still exists; if no stored
            // type matches, the ?. leaves CustomText null and the text delete below is skipped.
            if (maintenanceType.CustomText == null)
            {
                maintenanceType.CustomText = new Getters.WcfMaintenanceTypeGetter(mDbConnection, null, null).GetByPrimaryKey(maintenanceType.Id)?.CustomText;
            }

            const string query = @"DELETE FROM MaintenanceTypes WHERE ID = @targetId";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, maintenanceType.Id));
                command.ExecuteNonQuery();
            }

            // The row that refers to the text is removed first, then the text it pointed to.
            if (maintenanceType.CustomText != null)
            {
                new CustomTextDb(mDbConnection, mUseIdentityPK).Delete(maintenanceType.CustomText);
            }
        }
    }
}
