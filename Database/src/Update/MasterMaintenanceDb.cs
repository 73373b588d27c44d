/*
 * Reads and writes MasterMaintenance rows, which link a master tool to a maintenance type and
 * carry nine optional overdue, warning and initial-overdue thresholds. Add and Update share
 * AddParameters to bind the same eleven non-key columns, turning null thresholds into DBNull.
 * Every read goes through ExtractFromDataReader, which turns DBNull back into null. The list Add
 * fills a DataTable and hands it to one bulk insert instead of issuing an INSERT per item.
 * GetListForMasterToolId joins through MaintenanceTypes to CustomText so that each result also
 * carries its type's text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class MasterMaintenanceDb : IDbUpdater<WcfMasterMaintenance>, IDbUpdaterBulk<WcfMasterMaintenance>
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// When true, Add lets the database generate ID and reads it back; when false, the object's
        /// own Id is written.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public MasterMaintenanceDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        public void Add(WcfMasterMaintenance masterMaintenance)
        {
            // With the identity flag on, the column list and VALUES both drop the ID entry and
            // OUTPUT INSERTED.ID sits between them; with it off, ID and @id lead both lists.
            string query = $@"INSERT INTO MasterMaintenance
            (
                {(mUseIdentityPK ? string.Empty : "ID, ")}
                MasterToolID,
                MaintenanceTypeID,
                OverdueDays,
                OverdueMaintCycles,
                OverdueUses,
                OverdueIssues,
                WarningDays,
                WarningMaintCycles,
                WarningUses,
                WarningIssues,
                InitialOverdueDays
                )
            {(mUseIdentityPK ? "OUTPUT INSERTED.ID" : string.Empty)}
            VALUES
            (
                {(mUseIdentityPK ? string.Empty : "@id, ")}
                @masterToolId,
                @maintenanceTypeId,
                @overdueDays,
                @overdueMaintCycles,
                @overdueUses,
                @overdueIssues,
                @warningDays,
                @warningMaintCycles,
                @warningUses,
                @warningIssues,
                @initialOverdueDays
            )";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                // AddParameters binds everything except @id, which is added only in the
                // non-identity branch because only that form of the query contains the
                // placeholder.
                AddParameters(command, masterMaintenance);

                if (!mUseIdentityPK)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, masterMaintenance.Id));
                    command.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar returns the single OUTPUT INSERTED.ID value, cast to int and
                    // written back so the caller sees the new key.
                    masterMaintenance.Id = (int)command.ExecuteScalar();
                }
            }
        }

        public void Add(List<WcfMasterMaintenance> masterMaints)
        {
            using (var dataTable = new DataTable())
            {
                // Rows.Add below fills columns by position, so its argument order must follow the
                // order in which these columns are declared.
                dataTable.Columns.Add("ID", typeof(int));
                dataTable.Columns.Add("MasterToolID", typeof(int));
                dataTable.Columns.Add("MaintenanceTypeID", typeof(int));
                dataTable.Columns.Add("OverdueDays", typeof(int));
                dataTable.Columns.Add("OverdueMaintCycles", typeof(int));
                dataTable.Columns.Add("OverdueUses", typeof(int));
                dataTable.Columns.Add("OverdueIssues", typeof(int));
                dataTable.Columns.Add("WarningDays", typeof(int));
                dataTable.Columns.Add("WarningMaintCycles", typeof(int));
                dataTable.Columns.Add("WarningUses", typeof(int));
                dataTable.Columns.Add("WarningIssues", typeof(int));
                dataTable.Columns.Add("InitialOverdueDays", typeof(int));

                for(var i = 0; i < masterMaints.Count; i++)
                {
                    // ID comes from each object's Id regardless of the identity flag, so callers
                    // must supply keys for bulk inserts.
                    dataTable.Rows.Add(
                        masterMaints[i].Id, 
                        masterMaints[i].MasterToolId, 
                        masterMaints[i].MaintenanceTypeId, 
                        masterMaints[i].OverdueDays, 
                        masterMaints[i].OverdueMaintCycles, 
                        masterMaints[i].OverdueUses, 
                        masterMaints[i].OverdueIssues, 
                        masterMaints[i].WarningDays, 
                        masterMaints[i].WarningMaintCycles, 
                        masterMaints[i].WarningUses, 
                        masterMaints[i].WarningIssues, 
                        masterMaints[i].InitialOverdueDays);
                }

                DalFactory.BulkInsert(mDbConnection, "MasterMaintenance", dataTable);
            }
        }

        public void Update(WcfMasterMaintenance masterMaintenance)
        {
            // Every non-key column is overwritten, so a null threshold on the object clears the
            // stored value; an Id that matches no row changes nothing and raises no error.
            const string query = @"UPDATE MasterMaintenance
            SET
                MasterToolID = @masterToolId,
                MaintenanceTypeID = @maintenanceTypeId,
                OverdueDays = @overdueDays,
                OverdueMaintCycles = @overdueMaintCycles,
                OverdueUses = @overdueUses,
                OverdueIssues = @overdueIssues,
                WarningDays = @warningDays,
                WarningMaintCycles = @warningMaintCycles,
                WarningUses = @warningUses,
                WarningIssues = @warningIssues,
                InitialOverdueDays = @initialOverdueDays          
            WHERE MasterMaintenance.ID = @id";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                AddParameters(command, masterMaintenance);
                // @id is bound here, not in AddParameters, because the WHERE clause needs it
                // whatever the identity flag is.
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, masterMaintenance.Id));
                command.ExecuteNonQuery();
            }
        }

        public void Delete(WcfMasterMaintenance masterMaintenance)
        {
            // Only the MasterMaintenance row is removed; the maintenance type and its custom text
            // are left in place.
            const string query = @"DELETE FROM MasterMaintenance WHERE MasterMaintenance.ID = @id";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, masterMaintenance.Id));
                command.ExecuteNonQuery();
            }
        }

        public WcfMasterMaintenance GetById(int id)
        {
            const string query = @"SELECT * FROM MasterMaintenance WHERE ID = @id";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                using (var reader = command.ExecuteReader())
                {
                    // No matching row yields null; otherwise only the first row read is mapped and
                    // the reader is disposed on return.
                    return !reader.Read() ? null : ExtractFromDataReader(reader);
                }
            }
        }

        public List<WcfMasterMaintenance> GetListOfAll()
        {
            const string query = @"SELECT * FROM MasterMaintenance";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    // An empty table yields an empty list, never null.
                    var list = new List<WcfMasterMaintenance>();
                    while(reader.Read())
                    {
                        list.Add(ExtractFromDataReader(reader));
                    }
                    return list;
                }
            }
        }

        public List<WcfMasterMaintenance> GetListForMasterToolId(int masterToolId)
        {
            // The same alias builds the select list, names the joined table and reads the columns
            // back, so all three uses must agree.
            const uint customTextAlias = 0;
            // The INNER JOINs drop any entry whose maintenance type or that type's custom-text row
            // is missing, so this can return fewer rows than a plain filter on MasterToolID.
            string query = $@"SELECT mm.*, {CustomTextDb.GetSelectAliases(customTextAlias)} FROM MasterMaintenance mm 
INNER JOIN MaintenanceTypes mt ON mt.ID = mm.MaintenanceTypeID
INNER JOIN CustomText AS {CustomTextDb.CreateAliasPrefix(customTextAlias)} ON mt.CustomTextID = {CustomTextDb.CreateAliasPrefix(customTextAlias)}.ID
WHERE MasterToolID = @targetMasterToolId";

            using (DbCommand command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetMasterToolId", SqlDbType.Int, masterToolId));
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<WcfMasterMaintenance>();
                    while (reader.Read())
                    {
                        var maint = ExtractFromDataReader(reader);
                        // The custom text comes from the same result row through its aliased
                        // columns and is attached to the entry.
                        maint.CustomText = CustomTextDb.ExtractFromDataReader(customTextAlias, reader);
                        list.Add(maint);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Binds the eleven non-key columns shared by the INSERT and UPDATE text, so both queries
        /// must keep using these parameter names.
        /// </summary>
        private static void AddParameters(DbCommand command, WcfMasterMaintenance masterMaintenance)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@masterToolId", SqlDbType.Int, masterMaintenance.MasterToolId));
            command.Parameters.Add(DalFactory.GetDbParameter("@maintenanceTypeId", SqlDbType.Int, masterMaintenance.MaintenanceTypeId));
            // The (object) cast is needed because ?? cannot mix int? and DBNull; a null int? boxes
            // to null, so OverdueDays null binds DBNull while 30 binds 30.
            command.Parameters.Add(DalFactory.GetDbParameter("@overdueDays", SqlDbType.Int, (object)masterMaintenance.OverdueDays ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@overdueMaintCycles", SqlDbType.Int, (object)masterMaintenance.OverdueMaintCycles ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@overdueUses", SqlDbType.Int, (object)masterMaintenance.OverdueUses ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@overdueIssues", SqlDbType.Int, (object)masterMaintenance.OverdueIssues ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@warningDays", SqlDbType.Int, (object)masterMaintenance.WarningDays ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@warningMaintCycles", SqlDbType.Int, (object)masterMaintenance.WarningMaintCycles ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@warningUses", SqlDbType.Int, (object)masterMaintenance.WarningUses ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@warningIssues", SqlDbType.Int, (object)masterMaintenance.WarningIssues ?? DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@initialOverdueDays", SqlDbType.Int, (object)masterMaintenance.InitialOverdueDays ?? DBNull.Value));
        }

        /// <summary>
        /// An existing instance may be passed in to be filled; every caller here passes none, so a
        /// new object is created.
        /// </summary>
        private static WcfMasterMaintenance ExtractFromDataReader(DbDataReader dr, WcfMasterMaintenance maint = null)
        {
            if (maint == null) maint = new WcfMasterMaintenance();

            // ID, MasterToolID and MaintenanceTypeID are converted without a DBNull check, so a
            // null in any of them makes Convert.ToInt32 throw.
            maint.Id = Convert.ToInt32(dr["ID"]);
            maint.MasterToolId = Convert.ToInt32(dr["MasterToolID"]);
            maint.MaintenanceTypeId = Convert.ToInt32(dr["MaintenanceTypeID"]);
            // Each threshold maps DBNull to null and anything else to int, mirroring how
            // AddParameters writes them.
            maint.OverdueDays = !Convert.IsDBNull(dr["OverdueDays"]) ? Convert.ToInt32(dr["OverdueDays"]) : (int?)null;
            maint.OverdueMaintCycles = !Convert.IsDBNull(dr["OverdueMaintCycles"]) ? Convert.ToInt32(dr["OverdueMaintCycles"]) : (int?)null;
            maint.OverdueUses = !Convert.IsDBNull(dr["OverdueUses"]) ? Convert.ToInt32(dr["OverdueUses"]) : (int?)null;
            maint.OverdueIssues = !Convert.IsDBNull(dr["OverdueIssues"]) ? Convert.ToInt32(dr["OverdueIssues"]) : (int?)null;
            maint.WarningDays = !Convert.IsDBNull(dr["WarningDays"]) ? Convert.ToInt32(dr["WarningDays"]) : (int?)null;
            maint.WarningMaintCycles = !Convert.IsDBNull(dr["WarningMaintCycles"]) ? Convert.ToInt32(dr["WarningMaintCycles"]) : (int?)null;
            maint.WarningUses = !Convert.IsDBNull(dr["WarningUses"]) ? Convert.ToInt32(dr["WarningUses"]) : (int?)null;
            maint.WarningIssues = !Convert.IsDBNull(dr["WarningIssues"]) ? Convert.ToInt32(dr["WarningIssues"]) : (int?)null;
            maint.InitialOverdueDays = !Convert.IsDBNull(dr["InitialOverdueDays"]) ? Convert.ToInt32(dr["InitialOverdueDays"]) : (int?)null;
            return maint;
        }

    }
}
