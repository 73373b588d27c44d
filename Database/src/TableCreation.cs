using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Common;
using Database.TableFillers;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database
{
    /// <summary>
    /// Creates the tables described in DatabaseSchema on the open connection, in the engine's
    /// dialect, and writes the rows the code expects to find in a new database.
    /// </summary>
    public class TableCreation
    {
        public enum DatabaseTargets
        {
            /// <summary>
            /// Every table of the service or device database.
            /// </summary>
            ToolControlSystem,

            /// <summary>
            /// Only the Parameters table, which holds a new device's serial number.
            /// </summary>
            ParametersOnly
        }

        private readonly DbConnection mDbConnection;
        private readonly DatabaseTargets mTarget;

        public TableCreation(DbConnection dbConnection, DatabaseTargets target)
        {
            mDbConnection = dbConnection;
            mTarget = target;
        }

        private IEnumerable<DatabaseSchema.Table> TargetTables =>
            DatabaseSchema.Tables().Where(t => mTarget == DatabaseTargets.ToolControlSystem || t.Name == DatabaseSchema.ParametersTable);

        /// <summary>
        /// For a blank database: creates every table of the target, and throws if one already
        /// exists.
        /// </summary>
        public void CreateDatabaseTablesFromScratch()
        {
            foreach (var table in TargetTables)
            {
                DbModificationHelper.ExecuteSqlString(table.CreateTableDdl(), mDbConnection);
            }
        }

        /// <summary>
        /// Creates the tables of the target that do not exist, and adds the columns an existing
        /// table lacks. Key columns are only made with their table. Returns the number of changes.
        /// </summary>
        internal int CreateMissingTablesAndColumns()
        {
            var changes = 0;
            foreach (var table in TargetTables)
            {
                if (!DbModificationHelper.DbTableExists(table.Name, mDbConnection))
                {
                    Log.Write("Creating table " + table.Name);
                    DbModificationHelper.ExecuteSqlString(table.CreateTableDdl(), mDbConnection);
                    changes++;
                    continue;
                }

                foreach (var column in table.Columns.Where(c => !DatabaseSchema.Table.IsConstraint(c) && !c.Contains("PRIMARY KEY") && c.Split(' ')[1] != "id"))
                {
                    var columnName = DatabaseSchema.Table.ColumnName(column);
                    if (!DbModificationHelper.DbColumnExists(table.Name, columnName, mDbConnection))
                    {
                        Log.Write("Adding column " + table.Name + "." + columnName);
                        DbModificationHelper.ExecuteSqlString($"ALTER TABLE {table.Name} ADD {DatabaseSchema.Table.ColumnDdl(column)}", mDbConnection);
                        changes++;
                    }
                }
            }
            return changes;
        }

        /// <summary>
        /// Fills the rows every database needs: event-log action texts, one Profiles column per
        /// permission and the default status types. The service database also gets the root
        /// location, the protected profiles and the service parameters' defaults.
        /// </summary>
        public void DefaultTableInitialization(bool isServiceDb)
        {
            var logs = new StringBuilder();
            try
            {
                EventLogActionsTableFiller.FillInEventLogActions(mDbConnection);
                ProfilesTableFiller.FillProfilesTableWithMissingTasks(mDbConnection, isServiceDb, logs);
                if (isServiceDb)
                {
                    CreateRootLocation(logs);
                }
                StatusTypesTableFiller.CreateDefaultStatusTypes(mDbConnection, isServiceDb, logs);
                if (isServiceDb)
                {
                    ProfilesTableFiller.InitializeDefaultProfiles(mDbConnection, true, logs);
                    new ServiceParametersDb(mDbConnection).ValidateServiceParameters();
                }
            }
            finally
            {
                if (logs.Length > 0)
                {
                    Log.Write(logs.ToString());
                }
            }
        }

        /// <summary>
        /// Makes the parameters table if it is missing and stores the serial number in the
        /// SerialNumber parameter, where the device reads it at start.
        /// </summary>
        public void NewDeviceTableSetup(string serialNumber)
        {
            CreateMissingTablesAndColumns();
            new DeviceParametersDb(mDbConnection).Add(new List<WcfParameter> { new WcfParameter(ParameterNamesDevice.SerialNumber, serialNumber) });
            AddNewDeviceRows(serialNumber);
        }

        /// <summary>
        /// Until the service join brings its rows, the device (SQLite) is its own location and tool
        /// (id 1), which the start reads through Devices: location, location tree, tool and its default tool,
        /// and the tool is offline (it has never reached the service).
        /// </summary>
        private void AddNewDeviceRows(string serialNumber)
        {
            var info = ToolControlSystem.SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);
            const string sql = "INSERT OR REPLACE INTO Locations (ID, LocationType, Deactivated, Name) VALUES (1, @type, 0, @serialNumber);\r\n"
                      + "INSERT OR REPLACE INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (1, 1, 0);\r\n"
                      + "INSERT OR REPLACE INTO MasterTools (ID, PartNumber, Description, IssueBehavior) VALUES (1, @partNumber, @description, @issueBehavior);\r\n"
                      + "INSERT OR REPLACE INTO DefaultTools (ID, PartNumber, Description, MasterIdDefault, IssueBehavior) VALUES (1, @partNumber, @description, 1, @issueBehavior);\r\n"
                      + "INSERT OR REPLACE INTO Tools (ID, MasterToolID, DefaultToolID, HomeLocationID, DeviceLocationID, Quantity) VALUES (1, 1, 1, 1, 1, 1);\r\n"
                      + "INSERT OR REPLACE INTO Devices (SerialNumber, InventoryLocationID, ToolID, DetectionTolerance) VALUES (@serialNumber, 1, 1, 0);\r\n"
                      + "INSERT INTO ToolStatus (ToolID, StatusID, DateApplied) SELECT 1, @offline, @now WHERE NOT EXISTS (SELECT 1 FROM ToolStatus WHERE ToolID = 1 AND StatusID = @offline);";
            using (var cmd = DalFactory.GetDbCommand(sql, mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@type", SqlDbType.Int, (int)info.Type));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@partNumber", SqlDbType.NVarChar, info.DefaultPartNumber));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@description", SqlDbType.NVarChar, info.DefaultDescription));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@issueBehavior", SqlDbType.Int, (int)IssueBehavior.Device));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@offline", SqlDbType.Int, StatusId.Offline));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@now", SqlDbType.DateTime, DateTime.UtcNow));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The location tree hangs from the root location, which a new service database gets
        /// together with its depth 0 closure row.
        /// </summary>
        private void CreateRootLocation(StringBuilder logs)
        {
            const int rootId = ToolControlSystem.EventLog.EventLog.ROOT_LOCATION_ID;
            using (var cmd = DalFactory.GetDbCommand("SELECT COUNT(*) FROM Locations WHERE ID = @id", mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, rootId));
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                {
                    return;
                }
            }

            logs.AppendLine("Adding root location " + rootId);
            // An identity column on SQL Server takes an explicit value only while IDENTITY_INSERT
            // is on.
            var sql = DalFactory.IfSqlServer("SET IDENTITY_INSERT Locations ON;\r\n")
                      + "INSERT INTO Locations (ID, LocationType, Deactivated, Name) VALUES (@id, @type, 0, @name);\r\n"
                      + DalFactory.IfSqlServer("SET IDENTITY_INSERT Locations OFF;\r\n")
                      + "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (@id, @id, 0);";
            using (var cmd = DalFactory.GetDbCommand(sql, mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, rootId));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@type", SqlDbType.Int, (int)LocationTypes.Root));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, "Root"));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
