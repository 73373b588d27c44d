/*
 * Stores rectangular regions (X, Y, Width, Height) in the ROIs table and maps tools in a drawer to
 * the regions of their pockets. Single inserts take one of two shapes, fixed for the instance by
 * the flag given at construction: the caller's id is written, or the database assigns one and it
 * is read back. The four drawer lookups each build a SELECT that binds @drawerNumber and returns a
 * ToolId column plus the ROI columns, then pass it to GetListOfFilteredToolRoisForDrawer, which
 * runs it and maps the rows. Every command runs on the connection passed in, which this class
 * never opens or closes.
 */
using Common.Constants;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class RoiDb : IDbDeleteById, IDbUpdaterFull<WcfRoi>
    {
        private readonly DbConnection mDbConnection;

        private readonly bool mUseIdentityPk;

        /// <summary>
        /// The isService flag selects the identity-key insert path.
        /// </summary>
        public RoiDb(DbConnection dbConnection, bool isService)
        {
            mDbConnection = dbConnection;
            mUseIdentityPk = isService;
        }

        #region Interface Methods
        public void Add(WcfRoi roi)
        {
            // With an identity key, the new id comes from the OUTPUT clause or the trailing
            // last-inserted select that the factory supplies, depending on the database.
            var queryString = String.Format(@"INSERT INTO ROIs
            (
                {0}
                {1},
                {2},
                {3},
                {4}
            )
            {5}
            VALUES
            (
                {6}
                @{1},
                @{2},
                @{3},
                @{4}
            );
            {7}",
            mUseIdentityPk ? string.Empty : DatabaseStrings.KeyColumn_Id + ", ",
            DatabaseStrings.Roi_X,
            DatabaseStrings.Roi_Y,
            DatabaseStrings.Roi_Width,
            DatabaseStrings.Roi_Height,
            mUseIdentityPk ? DalFactory.OutputInsertedValue(DatabaseStrings.KeyColumn_Id) : string.Empty,
            mUseIdentityPk ? string.Empty : "@id, ",
            mUseIdentityPk ? DalFactory.SELECT_LAST_INSERTED_ROW : string.Empty
            );

            using (DbCommand insertCmd = DalFactory.GetDbCommand(queryString, mDbConnection))
            {
                AddParams(insertCmd, roi);

                // On this path the id placeholder is present in the text, so the @id that
                // AddParams added is consumed, and the caller's roi.ID stays the stored key.
                if (!mUseIdentityPk)
                {
                    insertCmd.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar returns the first column of the first row, which is the key
                    // from the OUTPUT clause or the last-inserted select. It is written back into
                    // the same roi, so the caller sees the new key without a reload.
                    roi.ID = (int)insertCmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The identity flag is ignored here: every row carries its own ID. The row values below
        /// follow the column order declared here: ID, X, Y, Width, Height.
        /// </summary>
        public void Add(List<WcfRoi> items)
        {
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add(DatabaseStrings.KeyColumn_Id, typeof(int));
                dt.Columns.Add(DatabaseStrings.Roi_X, typeof(int));
                dt.Columns.Add(DatabaseStrings.Roi_Y, typeof(int));
                dt.Columns.Add(DatabaseStrings.Roi_Width, typeof(int));
                dt.Columns.Add(DatabaseStrings.Roi_Height, typeof(int));

                for (int i = 0; i < items.Count; i++)
                {
                    dt.Rows.Add(items[i].ID,
                        items[i].X,
                        items[i].Y,
                        items[i].Width,
                        items[i].Height);
                }

                DalFactory.BulkInsert(mDbConnection, DatabaseStrings.TableName_Rois, dt);
            }
        }

        public void Update(WcfRoi item)
        {
            var queryString = String.Format(@"UPDATE ROIs
            SET
                {0} = @{0},
                {1} = @{1},
                {2} = @{2},
                {3} = @{3}
            WHERE ROIs.{4} = @id",
            DatabaseStrings.Roi_X,
            DatabaseStrings.Roi_Y,
            DatabaseStrings.Roi_Width,
            DatabaseStrings.Roi_Height,
            DatabaseStrings.KeyColumn_Id);

            using (DbCommand updateCmd = DalFactory.GetDbCommand(queryString, mDbConnection))
            {
                AddParams(updateCmd, item);

                updateCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the region row is removed. An id with no row deletes nothing.
        /// </summary>
        public void Delete(int id)
        {
            using (DbCommand cmd = DalFactory.GetDbCommand(String.Format("DELETE FROM ROIs WHERE {0} = @targetId", DatabaseStrings.KeyColumn_Id), mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, id));

                cmd.ExecuteNonQuery();
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Each parameter name is "@" plus the column constant, matching the @{n} placeholders that
        /// Add and Update format from the same constants. Renaming a constant therefore changes
        /// both sides together.
        /// </summary>
        private void AddParams(DbCommand command, WcfRoi roi)
        {
            // @id is always added. The non-identity insert and the update both rely on it, while
            // the identity insert's text has no @id placeholder.
            command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, roi.ID));
            command.Parameters.Add(DalFactory.GetDbParameter("@" + DatabaseStrings.Roi_X, SqlDbType.Int, roi.X));
            command.Parameters.Add(DalFactory.GetDbParameter("@" + DatabaseStrings.Roi_Y, SqlDbType.Int, roi.Y));
            command.Parameters.Add(DalFactory.GetDbParameter("@" + DatabaseStrings.Roi_Width, SqlDbType.Int, roi.Width));
            command.Parameters.Add(DalFactory.GetDbParameter("@" + DatabaseStrings.Roi_Height, SqlDbType.Int, roi.Height));
        }

        /// <summary>
        /// Returns each issued tool in the drawer paired with the image region of its pocket.
        /// </summary>
        public List<(int, WcfRoi)> GetListIssuedForDrawer(int drawerNumber)
        {
            // A tool is included when it has an IssuedTools row and its pocket is in the given
            // drawer.
            return GetListOfFilteredToolRoisForDrawer(
                drawerNumber,
                @"SELECT t.ID as ToolId, Rois.*
                  FROM IssuedTools it
                  INNER JOIN Tools t ON t.ID = it.ToolID
                  INNER JOIN Pockets p ON p.ID = t.PocketID
                  INNER JOIN Rois ON Rois.ID = p.ROIID
                  WHERE p.Drawer = @drawerNumber");
        }

        /// <summary>
        /// Returns tools in the drawer that have any ToolStatus row, optionally limited to the
        /// given status types.
        /// </summary>
        public List<(int, WcfRoi)> GetListStatusedForDrawer(int drawerNumber, int[] statusTypeIds)
        {
            string statusFilter = string.Empty;
            if (statusTypeIds != null && statusTypeIds.Length > 0)
            {
                // The status ids are ints, so they are formatted straight into the SQL text. A
                // null or empty array drops the filter and returns every statused tool in the
                // drawer.
                statusFilter = $"AND ({string.Join(" OR ", statusTypeIds.Select(id => $"ts.StatusID = {id}"))})";
            }

            string query = $@"SELECT t.ID as ToolId, Rois.*
                  FROM ToolStatus ts
                  INNER JOIN Tools t ON t.ID = ts.ToolID
                  INNER JOIN Pockets p ON p.ID = t.PocketID
                  INNER JOIN Rois ON Rois.ID = p.ROIID
                  WHERE p.Drawer = @drawerNumber {statusFilter}";

            return GetListOfFilteredToolRoisForDrawer(drawerNumber, query);
        }

        /// <summary>
        /// Only statuses whose type has GenerateAlert = 1 count.
        /// </summary>
        public List<(int, WcfRoi)> GetListAlertedForDrawer(int drawerNumber)
        {
            // The join to StatusTypes drops status rows whose type does not generate an alert, so
            // a tool with only such statuses is not returned.
            return GetListOfFilteredToolRoisForDrawer(
                drawerNumber,
                @"SELECT t.ID as ToolId, Rois.*
                  FROM Toolstatus ts
                  INNER JOIN StatusTypes st ON st.ID = ts.StatusID 
                  INNER JOIN Tools t ON t.ID = ts.ToolID
                  INNER JOIN Pockets p ON p.ID = t.PocketID
                  INNER JOIN Rois ON Rois.ID = p.ROIID
                  WHERE p.Drawer = @drawerNumber AND st.GenerateAlert = 1");
        }

        /// <summary>
        /// Maintenance rows are joined through MasterMaintenance, so the type filter applies to the
        /// master record's MaintenanceTypeID. ToolMaintenance itself is not filtered.
        /// </summary>
        public List<(int, WcfRoi)> GetListMaintenancedForDrawer(int drawerNumber, int[] maintenanceTypeIds)
        {
            string maintenanceFilter = string.Empty;

            if (maintenanceTypeIds != null && maintenanceTypeIds.Length > 0)
            {
                // The same rule applies here: with no maintenance type ids, all maintained tools
                // in the drawer are returned.
                maintenanceFilter = $"AND ({string.Join(" OR ", maintenanceTypeIds.Select(id => $"mm.MaintenanceTypeID = {id}"))})";
            }

            string query = $@"SELECT t.ID as ToolId, Rois.*
                  FROM ToolMaintenance tm
                  INNER JOIN MasterMaintenance mm on mm.ID = tm.MasterMaintenanceID
                  INNER JOIN Tools t ON t.ID = tm.ToolID
                  INNER JOIN Pockets p ON p.ID = t.PocketID
                  INNER JOIN Rois ON Rois.ID = p.ROIID
                  WHERE p.Drawer = @drawerNumber {maintenanceFilter}";

            return GetListOfFilteredToolRoisForDrawer(drawerNumber, query);
        }

        public List<(int, WcfRoi)> GetListOfFilteredToolRoisForDrawer(int drawerNumber, string commandString)
        {
            using (DbCommand cmd = DalFactory.GetDbCommand(commandString, mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@drawerNumber", SqlDbType.Int, drawerNumber));

                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    var returnList = new List<(int, WcfRoi)>();

                    while (dr.Read())
                    {
                        (int toolId, WcfRoi wcfRoi) newItem = (Convert.ToInt32(dr["ToolId"]), ExtractFromDataReader(dr));

                        // Keeps only the first row per tool id. A tool with two matching statuses
                        // yields two rows but one entry, whichever the reader returned first. Each
                        // check scans the whole list built so far.
                        if (!returnList.Any(i => i.Item1 == newItem.Item1))
                        {
                            returnList.Add(newItem);
                        }
                    }

                    return returnList;
                }
            }
        }

        /// <summary>
        /// Columns are read by name, so the query must return the ROI columns under their table
        /// names. Because the tool id is aliased to ToolId, the ID column read here is the region's
        /// and not the tool's.
        /// </summary>
        private WcfRoi ExtractFromDataReader(DbDataReader dr)
        {
            WcfRoi returnRoi = new WcfRoi();
            returnRoi.ID = Convert.ToInt32(dr[DatabaseStrings.KeyColumn_Id]);
            returnRoi.X = Convert.ToInt32(dr[DatabaseStrings.Roi_X]);
            returnRoi.Y = Convert.ToInt32(dr[DatabaseStrings.Roi_Y]);
            // Height is read before Width, but each value is looked up by column name, so the
            // order of these reads does not matter.
            returnRoi.Height = Convert.ToInt32(dr[DatabaseStrings.Roi_Height]);
            returnRoi.Width = Convert.ToInt32(dr[DatabaseStrings.Roi_Width]);
            return returnRoi;
        }
        #endregion
    }
}
