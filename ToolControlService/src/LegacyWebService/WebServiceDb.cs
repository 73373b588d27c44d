/*
 * Reads device, tool, employee and event-log data from the tool control database over one
 * connection supplied by the caller, and turns the rows into Atc objects; two methods insert tool
 * statuses and tags. Each query method builds its command through DalFactory, binds values as
 * parameters, reads the columns by name with Convert, and replaces DBNull with null, -1,
 * DateTime.MaxValue or another default. Tool, issued-tool and event reads swap the database tool
 * ID and serial number for the LegacyTools values whenever a legacy row exists. The tool readers
 * first call GetMaintenaceTypes to get the calibration and inspection maintenance IDs. They then
 * run a two-result batch (field titles, then tool rows sorted by ID) and fold the rows into one
 * object per tool with its status IDs. The connection must be open before any call, and Dispose
 * closes it.
 */
namespace ToolControlService.LegacyWebService
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;

    using Database;

    using ToolControlSystem.Enums;

    /// <summary>
    /// Handles all result-returning SQL statements executed directly in the database.  All IDs are remapped to serial numbers if they are legacy.
    /// </summary>
    public class WebServiceDb : IDisposable
    {
        /// <summary>
        /// The database connection.
        /// </summary>
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServiceDb"/> class.
        /// </summary>
        /// <param name="dbConnection">Currently connected Db object</param>
        public WebServiceDb(DbConnection dbConnection)
        {
            // The connection is kept for the object's whole lifetime and shared by every query.
            // Nothing in this class opens it, so it has to be open before the first call. Dispose
            // closes this same connection object, so it is closed for any other user of it as
            // well.
            this.mDbConnection = dbConnection;
        }

        /// <summary>
        /// Gets all device serial numbers that are contained in the ToolControl database
        /// </summary>
        /// <returns>List of serial numbers, empty if none known</returns>
        public string[] GetDeviceSerialNumbersInSystem()
        {
            // Only devices whose inventory location exists and is not deactivated are returned,
            // because the inner join drops devices that have no matching location. There is no
            // ORDER BY, so the serials come back in whatever order the database produces.
            const string SqlCommandText = @"SELECT d.SerialNumber 
            FROM Devices AS d
            INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID AND l.Deactivated = 0
            ";
            // The command and the reader are both disposed when the block ends, which frees the
            // connection for the next query.
            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            using (DbDataReader dr = command.ExecuteReader())
            {
                List<string> toReturn = new List<string>();
                while (dr.Read())
                {
                    toReturn.Add(Convert.ToString(dr["SerialNumber"]));
                }

                // A database with no matching devices yields an empty array here, never null.
                return toReturn.ToArray();
            }
        }

        /// <summary>
        /// Gets all device ids (Location.CustomerIDs) that are contained in the ToolControl database
        /// </summary>
        /// <returns>List of device ids, empty if none known</returns>
        public string[] GetDeviceIdsInSystem()
        {
            // Each row pairs a device with its inventory location, so a location that holds two
            // devices appears twice in the result. Deactivated locations are filtered out, as in
            // the serial-number list.
            const string SqlCommandText = @"SELECT l.CustomerID 
            FROM Locations AS l
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            WHERE l.Deactivated = 0
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            using (DbDataReader dr = command.ExecuteReader())
            {
                List<string> toReturn = new List<string>();
                while (dr.Read())
                {
                    toReturn.Add(Convert.ToString(dr["CustomerID"]));
                }

                return toReturn.ToArray();
            }
        }

        /// <summary>
        /// Gets the device with the specified serial number
        /// </summary>
        /// <param name="serialNumber">SerialNumber of device</param>
        /// <returns>Device with requested serial number</returns>
        public AtcBox GetDeviceFromSerialNumber(string serialNumber)
        {
            // A null, empty or whitespace-only serial number returns null without running any
            // query.
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            // Contacts and maintenance records are left-joined, so one device can give many rows
            // (one per contact and per maintenance record of its tool) or a single row full of
            // NULLs. ExtractBoxFromSqlCommandWithConfig reads only the first row, and sorting by
            // DueDate ascending makes that row carry the earliest due date. SQL Server sorts NULLs
            // first, so a NULL DueDate wins whenever one is present. Unlike the list queries, this
            // one does not filter out deactivated locations.
            const string SqlCommandText = @"  SELECT d.SerialNumber,
                l.CustomerID,
                l.Name,
                l.Notes,
                l.ID,
                lcon.EmployeeID,
                tm.DueDate

            FROM Devices AS d

            INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID
            LEFT JOIN LocationsContacts AS lcon ON lcon.LocationID = l.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = d.ToolID
            
            WHERE d.SerialNumber = @serialNumber
            ORDER BY tm.DueDate
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                // The serial number is sent as an NVarChar parameter and is never built into the
                // SQL text.
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber));

                // The helper executes this command and disposes its own reader before returning,
                // so the reader is already closed when this using disposes the command.
                return this.ExtractBoxFromSqlCommandWithConfig(command);
            }
        }

        /// <summary>
        /// Extracts the box from the excecute reader.  The caller must make sure the command returns the same named columns as the device queries above.
        /// </summary>
        /// <param name="command">Command to extract box data with.</param>
        /// <returns>Extracted Device object</returns>
        private AtcBox ExtractBoxFromSqlCommandWithConfig(DbCommand command)
        {
            // The box is filled in two passes: device fields from the caller's command, then
            // settings from the nearest location that has a configuration. If the first reader
            // finds no row, locationId stays 0 and the box keeps its default field values.
            AtcBox box = new AtcBox();
            int locationId = 0;
            using (DbDataReader dr = command.ExecuteReader())
            {
                // setup the device with proper extracted server config settings
                if (dr.Read())
                {
                    box.SerialNumber = Convert.ToString(dr["SerialNumber"]);
                    // DBNull becomes null for the box ID, -1 for the employee, DateTime.MaxValue
                    // for the inspection date and an empty string for the notes. For example, a
                    // device with no contact row gets EmployeeId -1, and one with no maintenance
                    // row gets an inspection date of DateTime.MaxValue.
                    box.BoxId = Convert.IsDBNull(dr["CustomerID"]) ? null : Convert.ToString(dr["CustomerID"]);
                    box.BoxName = Convert.ToString(dr["Name"]);
                    box.EmployeeId = Convert.IsDBNull(dr["EmployeeID"]) ? -1 : Convert.ToInt32(dr["EmployeeID"]);
                    box.InspectionDate = Convert.IsDBNull(dr["DueDate"]) ? DateTime.MaxValue : Convert.ToDateTime(dr["DueDate"]);
                    box.Notes = Convert.IsDBNull(dr["Notes"]) ? string.Empty : Convert.ToString(dr["Notes"]);

                    // The location ID is copied out before this reader is disposed, because the
                    // next query needs it. SQL Server allows only one open reader per connection
                    // unless multiple active result sets are enabled, so this reader must close
                    // before the config command runs.
                    locationId = Convert.ToInt32(dr["ID"]);
                }
            }

            // The closure table lists each ancestor of a location together with its depth. The
            // inner join with Configs keeps only ancestors that have a configuration, and TOP 1
            // ordered by Depth ascending picks the closest one. Example: device location 12 sits
            // under 4, which sits under 1, and both 4 and 1 have Configs rows; the row for 4 has
            // the smaller depth and its settings are used.
            const string SqlCommandText = @"  SELECT TOP 1 Configs.* FROM LocationsClosure AS lc

                INNER JOIN Locations ON Locations.Id = lc.Ancestor
                INNER JOIN Configs ON Configs.LocationId = Locations.Id

                WHERE lc.Descendant = @targetLocationId
                ORDER BY lc.Depth ASC
            ";

            // This reassigns the parameter variable to a new command. This using disposes only the
            // new command, while the caller's own using still disposes the command that was passed
            // in.
            using (command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetLocationId", SqlDbType.Int, locationId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    // If no location in the ancestry has a configuration, execution falls through
                    // to return null, even though the device fields were already read.
                    if (dr.Read())
                    {
                        // Retrieve images with open; closed otherwise, both if both are selected
                        bool ArchiveImageOpenSaved = Convert.ToBoolean(dr["ArchiveImageOpenSaved"]);
                        bool ArchiveImageCloseSaved = Convert.ToBoolean(dr["ArchiveImageCloseSaved"]);

                        // These config columns are converted without DBNull checks. A NULL in any
                        // of them makes Convert throw InvalidCastException.
                        box.DualAudit = Convert.ToBoolean(dr["DualAuditForce"]);
                        box.NotYourToolPrompt = Convert.ToBoolean(dr["ReturnOthersToolPrompt"]);
                        // A timeout of 0 seconds turns automatic logout off. Any other value is
                        // divided by 60.0 to give minutes as a double, so 90 seconds becomes 1.5
                        // and 30 seconds becomes 0.5.
                        box.AutoLogoutEnabled = Convert.ToInt32(dr["InactivityTimeoutSeconds"]) != 0;
                        box.AutoLogoutTime = Convert.ToInt32(dr["InactivityTimeoutSeconds"]) / 60.0;
                        box.CompleteOpens = Convert.ToBoolean(dr["CompleteDrawerOpenForce"]);
                        // The stored integer is cast to the Languages enum and sent as the
                        // member's name. If the integer matches no member, Enum.ToString returns
                        // its digits instead.
                        box.Language = ((ToolControlSystem.Enums.Languages)Convert.ToInt32(dr["Language"])).ToString();
                        box.WorkOrderEntryEnabled = Convert.ToBoolean(dr["WorkOrderEntryEnabled"]);
                        box.SecondLookKitVerify = Convert.ToBoolean(dr["VerifyRequires2ndBadge"]);
                        box.AudioAlertLevel = Convert.ToInt32(dr["AudioAlertLevel"]);
                        box.ImageQuality = Convert.ToInt32(dr["ArchiveImageQuality"]);

                        // The two archive flags give four outcomes. Both set gives
                        // AllCameraImages, open only gives OpenOnly, close only gives CloseOnly,
                        // and neither gives None. The option's name is stored, not its number.
                        if (ArchiveImageOpenSaved)
                        {
                            box.AuditImages = ArchiveImageCloseSaved
                                                  ? ImageStorageOptions.AllCameraImages.ToString()
                                                  : ImageStorageOptions.OpenOnly.ToString();
                        }
                        else
                        {
                            box.AuditImages = ArchiveImageCloseSaved
                                                  ? ImageStorageOptions.CloseOnly.ToString()
                                                  : ImageStorageOptions.None.ToString();
                        }

                        // The box is returned only from this branch, so a non-null result always
                        // carries config settings.
                        return box;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the device with the specified ID
        /// </summary>
        /// <param name="customerId">CustomerId/EmployeeId of device</param>
        /// <returns>Device with requested ID</returns>
        public AtcBox GetDeviceFromId(string customerId)
        {
            // A null, empty or whitespace-only customer ID returns null without running any query.
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return null;
            }

            // These are the same columns as the serial-number query in a different order. The
            // helper reads by column name, so the order does not matter, but every name must be
            // present. Matching is done on the location's CustomerID, and if several devices share
            // that location, the first row after sorting by DueDate decides which device's serial
            // is reported.
            const string SqlCommandText = @"  SELECT l.CustomerID,
                l.Name,
                l.Notes,
                l.ID,
                d.SerialNumber,
                lcon.EmployeeID,
                tm.DueDate

            FROM Locations AS l

            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LocationsContacts AS lcon ON lcon.LocationID = l.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = d.ToolID
            
            WHERE l.CustomerID = @customerId
            ORDER BY tm.DueDate
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                // All row reading and config lookup is shared with GetDeviceFromSerialNumber
                // through this helper.
                return this.ExtractBoxFromSqlCommandWithConfig(command);
            }
        }

        /// <summary>
        /// Gets a serial number from a customerID
        /// </summary>
        /// <param name="customerId">CustomerId/EmployeeId of device</param>
        /// <returns>Serial number of the device, null if not found</returns>
        public string GetSerialNumberFromId(string customerId)
        {
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return null;
            }

            // There is no ORDER BY and only the first row is read. If one CustomerID matches
            // several devices, the serial returned is whichever row the database yields first.
            // Location deactivation is not checked here.
            const string SqlCommandText = @"  SELECT d.SerialNumber
            FROM Devices AS d
            INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID
            WHERE l.CustomerID = @customerId
           ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return Convert.ToString(dr["SerialNumber"]);
                    }
                }
            }

            // Null is also the result when the ID matches no device.
            return null;
        }


        /// <summary>
        /// Gets the Ids of the calibrate and inspection types
        /// </summary>
        /// <param name="calTypeId">output calibration type id</param>
        /// <param name="inspectTypeId">output inspection type id</param>
        public void GetMaintenaceTypes(out int calTypeId, out int inspectTypeId)
        {
            // -1 is the result for any parameter row that is missing. The tool queries then join
            // ToolMaintenance on MasterMaintenanceID -1, which matches only rows stored with that
            // exact ID, so their due dates come back NULL otherwise.
            calTypeId = -1;
            inspectTypeId = -1;
            // Both parameter names are looked up in one round trip. ValueLong holds the
            // maintenance type ID for each of them.
            const string SqlCommandText = @"SELECT p.NAME, ValueLong FROM Parameters AS p
                WHERE p.NAME = @calType OR p.NAME = @inpsectType";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                    "@calType",
                    SqlDbType.NVarChar,
                    ParameterNamesService.WEB_SERVICE_CALIBRATION_MAP_ID.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                    "@inpsectType",
                    SqlDbType.NVarChar,
                    ParameterNamesService.WEB_SERVICE_INSPECTION_MAP_ID.ToString()));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    // The query has no ORDER BY. Each row is assigned by its NAME, so the row
                    // order does not matter.
                    while (dr.Read())
                    {
                        string name = Convert.ToString(dr["NAME"]);
                        // Names are compared without regard to case, so a row still lands in the
                        // right output when its stored name differs in case from the enum text.
                        if (string.Equals(name, ParameterNamesService.WEB_SERVICE_CALIBRATION_MAP_ID.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Convert.ToInt32 throws if ValueLong is NULL or holds a value outside
                            // the Int32 range.
                            calTypeId = Convert.ToInt32(dr["ValueLong"]);
                        }
                        else if (string.Equals(name, ParameterNamesService.WEB_SERVICE_INSPECTION_MAP_ID.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            inspectTypeId = Convert.ToInt32(dr["ValueLong"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the tools in the device with the specified serial number
        /// </summary>
        /// <param name="serialNumber">SerialNumber of device whose tools are to be acquired</param>
        /// <returns>List of tools, null if device is not found</returns>
        public List<AtcTool> GetToolsInDeviceFromSerialNumber(string serialNumber)
        {
            // A blank serial number returns null, the same result as a serial with no tools.
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            int calType;
            int inspectType;
            // The maintenance type IDs must be fetched first, because they are bound as parameters
            // of the batch below. That call runs its own command and closes its reader before this
            // batch executes.
            this.GetMaintenaceTypes(out calType, out inspectType);

            // Extract sql read
            const string SqlCommandText = @"SELECT p.NAME, ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;  SELECT t.ID,
                p.Drawer,
                t.Deactivated,
                t.User01,
                t.User02,
                mt.Description,
                mt.PartNumber,
                mt.ReturnVerify,
                ts.StatusID,
                tag.Tag,
                it.EmployeeID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                tm.DueDate AS calDate,
                tm2.DueDate AS inspDate,
                lt.LegacyID AS LegacyID,
                lt.SerialNumber AS LegacySerial

            FROM Tools AS t

            INNER JOIN Locations AS l ON l.ID = t.HomeLocationID
            INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN Pockets AS p ON p.ID = t.PocketID
            LEFT JOIN ToolStatus AS ts ON ts.ToolID = t.ID
            LEFT JOIN Tags AS tag ON tag.ToolID = t.ID
            LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID AND tm.MasterMaintenanceID = @calType
            LEFT JOIN ToolMaintenance AS tm2 ON tm2.ToolID = t.ID AND tm2.MasterMaintenanceID = @inspType
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = t.ID
            
            WHERE (d.SerialNumber = @serialNumber OR lt.SerialNumber = @serialNumber)
            ORDER BY t.ID
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user01",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user02",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@calType",
                        SqlDbType.Int,
                        calType));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@inspType",
                        SqlDbType.Int,
                        inspectType));
                // The single @serialNumber parameter serves both sides of the OR in the WHERE
                // clause.
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber));

                // Get multirow 
                string userdefined1Title = null;
                string userdefined2Title = null;
                List<AtcTool> toReturn = new List<AtcTool>();
                // This is the tool being assembled. It joins the list only when a row with a
                // different ID arrives, or after the last row has been read.
                AtcTool current = null;
                // Holds the status IDs gathered from the current tool's rows. The list is reused
                // and cleared for each new tool.
                List<int> currentStatuses = new List<int>();
                // -1 means no tool has been seen yet, so the first row starts a new tool unless
                // its ID is -1.
                int lastToolID = -1;
                using (DbDataReader dr = command.ExecuteReader())
                {
                    // Each title row is assigned by its NAME, so the row order does not matter.
                    while (dr.Read())
                    {
                        // A NULL ValueText gives a null label. A parameter row that does not exist
                        // leaves its title null as well.
                        string title = Convert.IsDBNull(dr["ValueText"])
                                                ? null
                                                : Convert.ToString(dr["ValueText"]);
                        // The first result set holds only rows with the two requested names, so
                        // any row that is not the first title is taken as the second. This
                        // comparison is case-sensitive, unlike the one in GetMaintenaceTypes.
                        if (Convert.ToString(dr["NAME"]) == ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString())
                        {
                            userdefined1Title = title;
                        }
                        else
                        {
                            userdefined2Title = title;
                        }
                    }

                    // NextResult moves from the title rows to the tool rows. The titles have to be
                    // read first, because every tool's user-defined fields take their labels from
                    // them.
                    dr.NextResult();

                    while (dr.Read())
                    {
                        int toolid = Convert.ToInt32(dr["ID"]);
                        // A new ID means the previous tool has all its rows. Example: rows (7,
                        // status 3), (7, status 5), (9, no status) produce tool 7 with StatusIds
                        // [3, 5] once ID 9 appears, and tool 9 is added with an empty array after
                        // the loop.
                        if (toolid != lastToolID)
                        {
                            lastToolID = toolid;

                            // Finalize last tool
                            if (current != null)
                            {
                                // ToArray makes a copy, so clearing the shared list for the next
                                // tool does not change the finished one.
                                current.StatusIds = currentStatuses.ToArray();
                                toReturn.Add(current);
                            }

                            // Initialize current tool data
                            currentStatuses.Clear();

                            // Get user defined fields
                            string userdefined1 = Convert.IsDBNull(dr["User01"]) ? null : Convert.ToString(dr["User01"]);
                            string userdefined2 = Convert.IsDBNull(dr["User02"]) ? null : Convert.ToString(dr["User02"]);

                            List<AtcUserDefinedField> toolUdfs = new List<AtcUserDefinedField>();
                            // A field is included only when the tool has a value for it, and its
                            // label comes from the title read earlier, which may be null. A tool
                            // with neither value gets an empty array.
                            if (userdefined1 != null || userdefined2 != null)
                            {
                                if (userdefined1 != null)
                                {
                                    toolUdfs.Add(new AtcUserDefinedField { UserDefinedLabel = userdefined1Title, UserDefinedValue = userdefined1 });
                                }

                                if (userdefined2 != null)
                                {
                                    toolUdfs.Add(new AtcUserDefinedField { UserDefinedLabel = userdefined2Title, UserDefinedValue = userdefined2 });
                                }
                            }

                            // Get issued tools

                            AtcIssuedTool issuedToolData = null;

                            // EmployeeID comes from the IssuedTools join, so a non-null value
                            // means an issue record exists and ParseIssuedTool can read
                            // IssuedTime. For the tool built next, Drawer falls back to 0 when
                            // there is no pocket, and VerificationRequired is true whenever
                            // ReturnVerify is non-null, whatever its value.
                            if (!Convert.IsDBNull(dr["EmployeeID"]))
                            {
                                // Both the issued record and the tool built next swap in the
                                // LegacyTools ID and serial when a legacy row exists. For example,
                                // database tool 42 with legacy ID 1005 and legacy serial S-9 is
                                // reported as tool 1005 of S-9. A tool with no legacy row keeps 42
                                // and the requested serial.
                                issuedToolData = ParseIssuedTool(dr, toolid, serialNumber);
                            }

                            // Build from database
                            current = new AtcTool
                                          {
                                              ToolId = Convert.IsDBNull(dr["LegacyID"]) ? toolid : Convert.ToInt32(dr["LegacyID"]),
                                              Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                              SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? serialNumber : Convert.ToString(dr["LegacySerial"]),
                                              ToolName = Convert.ToString(dr["Description"]),
                                              PartNumber = Convert.ToString(dr["PartNumber"]),
                                              Drawer = Convert.IsDBNull(dr["Drawer"]) ? 0 : Convert.ToInt32(dr["Drawer"]),
                                              VerificationRequired = !Convert.IsDBNull(dr["ReturnVerify"]),
                                              Tag = Convert.IsDBNull(dr["Tag"]) ? null : Convert.ToString(dr["Tag"]),
                                              UserDefinedFields = toolUdfs.ToArray(),
                                              IssuedToolData = issuedToolData,
                                              CalibrationDueDate = Convert.IsDBNull(dr["calDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["calDate"]),
                                              InspectionDueDate = Convert.IsDBNull(dr["inspDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["inspDate"])
                                          };
                        }

                        // Add status, if there is one
                        if (!Convert.IsDBNull(dr["StatusID"]))
                        {
                            // Every row of a tool, including the first, may add one status. Rows
                            // from the left join that have no status add nothing.
                            currentStatuses.Add(Convert.ToInt32(dr["StatusID"]));
                        }
                    }
                }

                // Finalize last tool
                if (current != null)
                {
                    // The loop finalizes a tool only when the next one starts, so the last tool is
                    // added here.
                    current.StatusIds = currentStatuses.ToArray();
                    toReturn.Add(current);
                }

                // Null, not an empty list, signals that nothing matched, whether the serial is
                // unknown or the device holds no tools.
                return toReturn.Count > 0 ? toReturn : null;
            }
        }



        /// <summary>
        /// Gets the tool with the specified ID
        /// </summary>
        /// <param name="toolId">Id of tool whose tools are to be acquired</param>
        /// <param name="serialNumber">SerialNumber of device.  Used just for issued tools</param>
        /// <returns>Tool with matching ID</returns>
        public AtcTool GetTool(int toolId, string serialNumber)
        {
            int calType;
            int inspectType;
            // The IDs are fetched before the batch for the same reason as in the device tool
            // query: they become join parameters.
            this.GetMaintenaceTypes(out calType, out inspectType);

            // Extract sql read
            const string SqlCommandText = @"SELECT p.NAME, ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;  SELECT p.Drawer,
                t.Deactivated,
                t.User01,
                t.User02,
                mt.Description,
                mt.PartNumber,
                mt.ReturnVerify,
                ts.StatusID,
                tag.Tag,
                it.EmployeeID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                tm.DueDate AS calDate,
                tm2.DueDate AS inspDate,
                lt.LegacyID AS LegacyID,
                lt.SerialNumber AS LegacySerial

            FROM Tools AS t

            INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID
            LEFT JOIN Pockets AS p ON p.ID = t.PocketID
            LEFT JOIN ToolStatus AS ts ON ts.ToolID = t.ID
            LEFT JOIN Tags AS tag ON tag.ToolID = t.ID
            LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID AND tm.MasterMaintenanceID = @calType
            LEFT JOIN ToolMaintenance AS tm2 ON tm2.ToolID = t.ID AND tm2.MasterMaintenanceID = @inspType
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = t.ID
            
            WHERE t.ID = @toolId
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user01",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user02",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@calType",
                        SqlDbType.Int,
                        calType));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@inspType",
                        SqlDbType.Int,
                        inspectType));
                // toolId is matched against Tools.ID directly. A legacy ID obtained from an
                // earlier read is not translated back here.
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));

                // Get multirow 
                string userdefined1Title = null;
                string userdefined2Title = null;
                // This stays null when no row matches, which is the not-found result.
                AtcTool toReturn = null;
                List<int> currentStatuses = new List<int>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    // Each title row is assigned by its NAME, so the row order does not matter.
                    while (dr.Read())
                    {
                        string title = Convert.IsDBNull(dr["ValueText"])
                                                ? null
                                                : Convert.ToString(dr["ValueText"]);
                        // The same title assignment as in the device tool query. Any name other
                        // than the first title is taken as the second.
                        if (Convert.ToString(dr["NAME"]) == ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString())
                        {
                            userdefined1Title = title;
                        }
                        else
                        {
                            userdefined2Title = title;
                        }
                    }

                    // The titles must be consumed before moving to the tool rows.
                    dr.NextResult();

                    while (dr.Read())
                    {
                        // The first row fills every field of the tool. Later rows exist only
                        // because the joins produce several rows, and they contribute just their
                        // StatusID.
                        if (toReturn == null)
                        {
                            // Get user defined fields
                            string userdefined1 = Convert.IsDBNull(dr["User01"]) ? null : Convert.ToString(dr["User01"]);
                            string userdefined2 = Convert.IsDBNull(dr["User02"]) ? null : Convert.ToString(dr["User02"]);

                            List<AtcUserDefinedField> toolUdfs = new List<AtcUserDefinedField>();
                            if (userdefined1 != null || userdefined2 != null)
                            {
                                if (userdefined1 != null)
                                {
                                    toolUdfs.Add(new AtcUserDefinedField { UserDefinedLabel = userdefined1Title, UserDefinedValue = userdefined1 });
                                }

                                if (userdefined2 != null)
                                {
                                    toolUdfs.Add(new AtcUserDefinedField { UserDefinedLabel = userdefined2Title, UserDefinedValue = userdefined2 });
                                }
                            }

                            // Get issued tools

                            AtcIssuedTool issuedToolData = null;

                            if (!Convert.IsDBNull(dr["EmployeeID"]))
                            {
                                // Without a legacy row, the issued record and the tool take the
                                // caller's serialNumber unchanged, whatever it is, including null.
                                // With a legacy row, the legacy serial replaces it.
                                issuedToolData = ParseIssuedTool(dr, toolId, serialNumber);
                            }

                            // Build from database
                            toReturn = new AtcTool
                                       {
                                           ToolId = Convert.IsDBNull(dr["LegacyID"]) ? toolId : Convert.ToInt32(dr["LegacyID"]),
                                           Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                           SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? serialNumber : Convert.ToString(dr["LegacySerial"]),
                                           ToolName = Convert.ToString(dr["Description"]),
                                           PartNumber = Convert.ToString(dr["PartNumber"]),
                                           Drawer = Convert.IsDBNull(dr["Drawer"]) ? 0 : Convert.ToInt32(dr["Drawer"]),
                                           VerificationRequired = !Convert.IsDBNull(dr["ReturnVerify"]),
                                           Tag = Convert.IsDBNull(dr["Tag"]) ? null : Convert.ToString(dr["Tag"]),
                                           UserDefinedFields = toolUdfs.ToArray(),
                                           IssuedToolData = issuedToolData,
                                           CalibrationDueDate = Convert.IsDBNull(dr["calDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["calDate"]),
                                           InspectionDueDate = Convert.IsDBNull(dr["inspDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["inspDate"]),
                                           // The tool was found directly by its database ID.
                                           ToolHasAlias = true
                                       };
                        }

                        // Add status, if there is one
                        if (!Convert.IsDBNull(dr["StatusID"]))
                        {
                            // Status rows are collected across all rows of the single tool.
                            currentStatuses.Add(Convert.ToInt32(dr["StatusID"]));
                        }
                    }

                    // StatusIds is set only when a tool was found. A tool with no status rows gets
                    // an empty array.
                    if (toReturn != null)
                    {
                        toReturn.StatusIds = currentStatuses.ToArray();
                    }
                }

                return toReturn;
            }
        }

        /// <summary>
        /// Gets all tools with the specified part number
        /// </summary>
        /// <param name="partNumber">Part number of tools to be acquired</param>
        /// <param name="includeDeactivated">If true, inactive tools will still be found as well</param>
        /// <returns>List of tools matching the part number</returns>
        public AtcTool[] GetToolsByDisplayedPartNumber(string partNumber, bool includeDeactivated)
        {
            // A blank part number returns null, whereas a valid part number with no matches gives
            // an empty array.
            if (string.IsNullOrWhiteSpace(partNumber))
            {
                return null;
            }

            int calType;
            int inspectType;
            // The maintenance type IDs come first, because they are parameters of the batch below.
            this.GetMaintenaceTypes(out calType, out inspectType);

            // Extract sql read
            const string SqlCommandText = @"SELECT p.NAME, ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;  SELECT t.ID,
                p.Drawer,
                t.Deactivated,
                t.User01,
                t.User02,
                mt.Description,
                mt.ReturnVerify,
                d.SerialNumber,
                ts.StatusID,
                tag.Tag,
                it.EmployeeID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                tm.DueDate AS calDate,
                tm2.DueDate AS inspDate,
                lt.LegacyID AS LegacyID,
                lt.SerialNumber AS LegacySerial

            FROM Tools AS t

            INNER JOIN Locations AS l ON l.ID = t.HomeLocationID
            LEFT JOIN Pockets AS p ON p.ID = t.PocketID
            INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN ToolStatus AS ts ON ts.ToolID = t.ID
            LEFT JOIN Tags AS tag ON tag.ToolID = t.ID
            LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID AND tm.MasterMaintenanceID = @calType
            LEFT JOIN ToolMaintenance AS tm2 ON tm2.ToolID = t.ID AND tm2.MasterMaintenanceID = @inspType
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = t.ID
            
            WHERE mt.PartNumber = @partNumber AND (t.Deactivated = 0 OR t.Deactivated = @includeDeactivated)
            ORDER BY t.ID
            ";

            // The batch selects tools by their master tool's part number across every device, so
            // each row carries the serial of its own home device instead of one requested serial.
            // The clause t.Deactivated = 0 OR t.Deactivated = @includeDeactivated matches only
            // active tools when the flag is false, since both sides then test 0. When the flag is
            // true it matches both active and deactivated tools.
            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user01",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user02",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@calType",
                        SqlDbType.Int,
                        calType));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@inspType",
                        SqlDbType.Int,
                        inspectType));
                command.Parameters.Add(DalFactory.GetDbParameter("@partNumber", SqlDbType.NVarChar, partNumber));
                // Bound as Bit, so false is sent as 0 and true as 1 for the comparison with
                // t.Deactivated.
                command.Parameters.Add(DalFactory.GetDbParameter("@includeDeactivated", SqlDbType.Bit, includeDeactivated));

                // Get multirow 
                string userdefined1Title = null;
                string userdefined2Title = null;
                List<AtcTool> toReturn = new List<AtcTool>();
                AtcTool current = null;
                List<int> currentStatuses = new List<int>();
                int lastToolID = -1;
                using (DbDataReader dr = command.ExecuteReader())
                {
                    // Each title row is assigned by its NAME, so the row order does not matter.
                    while (dr.Read())
                    {
                        string title = Convert.IsDBNull(dr["ValueText"])
                                                ? null
                                                : Convert.ToString(dr["ValueText"]);
                        // Title rows are assigned the same way as in the other tool readers.
                        if (Convert.ToString(dr["NAME"]) == ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString())
                        {
                            userdefined1Title = title;
                        }
                        else
                        {
                            userdefined2Title = title;
                        }
                    }

                    // Moves to the tool rows after both titles are known.
                    dr.NextResult();

                    while (dr.Read())
                    {
                        int toolid = Convert.ToInt32(dr["ID"]);
                        // This uses the same grouping as the device tool query: rows are sorted by
                        // t.ID and the first row of each ID builds the tool. PartNumber is filled
                        // from the argument, because this query does not select that column.
                        if (toolid != lastToolID)
                        {
                            lastToolID = toolid;

                            // Finalize last tool
                            if (current != null)
                            {
                                // A copy of the statuses is attached before the shared list is
                                // cleared.
                                current.StatusIds = currentStatuses.ToArray();
                                toReturn.Add(current);
                            }

                            // Initialize current tool data
                            currentStatuses.Clear();

                            // Get user defined fields
                            string userdefined1 = Convert.IsDBNull(dr["User01"]) ? null : Convert.ToString(dr["User01"]);
                            string userdefined2 = Convert.IsDBNull(dr["User02"]) ? null : Convert.ToString(dr["User02"]);

                            List<AtcUserDefinedField> toolUdfs = new List<AtcUserDefinedField>();
                            if (userdefined1 != null || userdefined2 != null)
                            {
                                if (userdefined1 != null)
                                {
                                    toolUdfs.Add(new AtcUserDefinedField { UserDefinedLabel = userdefined1Title, UserDefinedValue = userdefined1 });
                                }

                                if (userdefined2 != null)
                                {
                                    toolUdfs.Add(new AtcUserDefinedField { UserDefinedLabel = userdefined2Title, UserDefinedValue = userdefined2 });
                                }
                            }

                            // Get issued tools

                            AtcIssuedTool issuedToolData = null;

                            if (!Convert.IsDBNull(dr["EmployeeID"]))
                            {
                                // Tools here may live in different devices, so the issued record
                                // gets this row's device serial. The legacy serial overrides it
                                // when one exists.
                                issuedToolData = ParseIssuedTool(dr, toolid, Convert.ToString(dr["SerialNumber"]));
                            }

                            // Build from database
                            current = new AtcTool
                                          {
                                              ToolId = Convert.IsDBNull(dr["LegacyID"]) ? toolid : Convert.ToInt32(dr["LegacyID"]),
                                              Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                              SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? Convert.ToString(dr["SerialNumber"]) : Convert.ToString(dr["LegacySerial"]),
                                              ToolName = Convert.ToString(dr["Description"]),
                                              PartNumber = partNumber,
                                              Drawer = Convert.IsDBNull(dr["Drawer"]) ? 0 : Convert.ToInt32(dr["Drawer"]),
                                              VerificationRequired = !Convert.IsDBNull(dr["ReturnVerify"]),
                                              Tag = Convert.IsDBNull(dr["Tag"]) ? null : Convert.ToString(dr["Tag"]),
                                              UserDefinedFields = toolUdfs.ToArray(),
                                              IssuedToolData = issuedToolData,
                                              CalibrationDueDate = Convert.IsDBNull(dr["calDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["calDate"]),
                                              InspectionDueDate = Convert.IsDBNull(dr["inspDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["inspDate"]),
                                              ToolHasAlias = true
                                          };
                        }

                        // Add status, if there is one
                        if (!Convert.IsDBNull(dr["StatusID"]))
                        {
                            // Adds the status from this row to the tool currently being built.
                            currentStatuses.Add(Convert.ToInt32(dr["StatusID"]));
                        }
                    }
                }

                // Finalize last tool
                if (current != null)
                {
                    current.StatusIds = currentStatuses.ToArray();
                    // The last tool is never followed by a new ID, so it is added after the loop.
                    toReturn.Add(current);
                }

                return toReturn.ToArray(); // Never null, just possibly empty
            }
        }

        /// <summary>
        /// Gets a list of database usable first rows from UserDefinedTitles
        /// </summary>
        public string[] GetUserDefinedFieldTitles()
        {
            // Extract sql read
            const string SqlCommandText = @"SELECT ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02 ORDER BY p.NAME;
            ";


            // Rows are sorted by NAME, and the first and second rows read become elements 0 and 1.
            // Each position follows the sort order of the two parameter names, not a check of
            // which name a row has. If only one parameter exists, the array has one element, and
            // if none exists it is empty. A NULL ValueText becomes a null element.
            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user01",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString()));
                command.Parameters.Add(
                    DalFactory.GetDbParameter(
                        "@user02",
                        SqlDbType.NVarChar,
                        ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02.ToString()));

                List<string> toReturn = new List<string>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        string userdefined1Title = Convert.IsDBNull(dr["ValueText"])
                                                ? null
                                                : Convert.ToString(dr["ValueText"]);
                        toReturn.Add(userdefined1Title);
                    }

                    // The second Read continues on the same reader. Any further rows are never
                    // read.
                    if (dr.Read())
                    {
                        string userdefined2Title = Convert.IsDBNull(dr["ValueText"])
                                                ? null
                                                : Convert.ToString(dr["ValueText"]);
                        toReturn.Add(userdefined2Title);
                    }
                }

                return toReturn.ToArray();
            }
        }

        /// <summary>
        /// Gets all tools issued in the specified device
        /// </summary>
        /// <param name="serialNumber">SerialNumber of device whose tools are to be acquired</param>
        /// <returns>List of tools, null if device is not found</returns>
        public AtcIssuedTool[] GetIssuedToolsInSystem(string serialNumber)
        {
            // Only null and the empty string become the all-devices case. A whitespace-only serial
            // stays as text and is matched literally.
            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = null;
            }

            // The @serialNumber IS NULL clause turns the filter off when the parameter is DBNull,
            // so one statement serves both a single device and all devices. Each tool is reached
            // through its home location's device, so an issued tool whose home location has no
            // device is left out.
            const string SqlCommandText = @"  SELECT it.ToolID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                it.EmployeeID,
                d.SerialNumber,
                lt.LegacyId,
                lt.SerialNumber AS LegacySerial

            FROM IssuedTools AS it

            INNER JOIN Tools AS t ON t.ID = it.ToolID
            INNER JOIN Locations AS l ON l.ID = t.HomeLocationID
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = it.ToolID
            
            WHERE d.SerialNumber = @serialNumber OR @serialNumber IS NULL
            ORDER BY it.ToolID
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                // The cast to object lets the null-coalescing operator combine a string with
                // DBNull.Value in one expression.
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber ?? (object)DBNull.Value)); // Use null instead of not including this filter

                List<AtcIssuedTool> toReturn = new List<AtcIssuedTool>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        int toolid = Convert.ToInt32(dr["ToolID"]);

                        // Each IssuedTools row becomes one entry. The device serial is replaced by
                        // LegacySerial when the tool has a legacy row.
                        AtcIssuedTool issuedToolData = ParseIssuedTool(dr, toolid, Convert.ToString(dr["SerialNumber"]));
                        toReturn.Add(issuedToolData);
                    }
                }

                // Null rather than an empty array when nothing is issued, the same convention as
                // the device tool list.
                return toReturn.Count > 0 ? toReturn.ToArray() : null;
            }
        }

        /// <summary>
        /// Parses the given data reader's row into an AtcIssuedTool.
        /// </summary>
        /// <param name="dr">Current datareader</param>
        /// <param name="toolId">Tool Id (may be legacy)</param>
        /// <param name="serialNumber">Serial number (may be wrong if legacy)</param>
        /// <returns>A parsed issued tool.</returns>
        private static AtcIssuedTool ParseIssuedTool(DbDataReader dr, int toolId, string serialNumber)
        {
            // The reader must be on a row that exposes LegacyID, LegacySerial, LocationID,
            // GenericID, WorkOrder, IssuedTime and EmployeeID. IssuedTime and EmployeeID are
            // converted without a DBNull check, and Convert throws InvalidCastException on DBNull,
            // so callers pass only rows that have an issue record. LocationID becomes ParentId and
            // GenericID becomes ChildId, each nullable.
            AtcIssuedTool issuedToolData = new AtcIssuedTool
                                               {
                                                   ToolId = Convert.IsDBNull(dr["LegacyID"]) ? toolId : Convert.ToInt32(dr["LegacyID"]),
                                                   SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? serialNumber : Convert.ToString(dr["LegacySerial"]),
                                                   ParentId = Convert.IsDBNull(dr["LocationID"]) ? (int?)null : Convert.ToInt32(dr["LocationID"]),
                                                   ChildId = Convert.IsDBNull(dr["GenericID"]) ? (int?)null : Convert.ToInt32(dr["GenericID"]),
                                                   WorkOrder = Convert.IsDBNull(dr["WorkOrder"]) ? null : Convert.ToString(dr["WorkOrder"]),
                                                   DateIssued = Convert.ToDateTime(dr["IssuedTime"]),
                                                   EmployeeId = Convert.ToInt32(dr["EmployeeID"])
                                               };

            return issuedToolData;
        }

        /// <summary>
        /// Adds the specified status to the specified tool
        /// </summary>
        /// <param name="toolId">ID of tool to add status to</param>
        /// <param name="statusId">ID of status to add</param>
        /// <param name="employeeId">User that applied the status to the tool</param>
        public void AddStatusToTool(int toolId, int statusId, int employeeId)
        {
            // Each call inserts a new row. Nothing here checks whether the tool already has a
            // status with the same ID.
            const string SqlCommandText = @"
            INSERT INTO ToolStatus
            (
                ToolID,
                StatusID,
                EmployeeID,
                DateApplied                
            )
            VALUES
            (
                @toolId,
                @statusId,
                @employeeId,
                @dateApplied
            )
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SqlCommandText, this.mDbConnection))
            {
                // toolId goes straight into ToolID, with no mapping from the legacy IDs that the
                // read methods return.
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                command.Parameters.Add(DalFactory.GetDbParameter("@statusId", SqlDbType.Int, statusId));
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                // DateApplied is stamped with this machine's current UTC time, not with a value
                // from the caller.
                command.Parameters.Add(DalFactory.GetDbParameter("@dateApplied", SqlDbType.DateTime, System.DateTime.UtcNow));

                // Any failure of the insert reaches the caller as an exception. No transaction
                // wraps the statement.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the specified tag to the specified tool
        /// </summary>
        /// <param name="toolId">ID of tool to add tag to</param>
        /// <param name="tag">Tag to add</param>
        public void AddTagToTool(int toolId, string tag)
        {
            // Inserts one Tags row per call. A tool can receive several tags, and the tool readers
            // then see one joined row per tag.
            const string SQLcommandText = @"
            INSERT INTO Tags
            (
                ToolID,
                Tag
            )
            VALUES
            (
                @toolId,
                @tag
            )
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                command.Parameters.Add(DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, tag));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gets all employees, based on the requested filter.
        /// </summary>
        /// <param name="deactivated">true if the list should include inactive employees</param>
        /// <returns>List of employees</returns>
        public AtcEmployee[] GetEmployees(bool deactivated)
        {
            // The b.Temporary = 0 condition sits in the join, which keeps temporary badges out
            // without dropping employees who have no badge. Each joined row becomes its own entry,
            // so an employee with two permanent badges or two access rows appears twice. With
            // @deactivated false only active employees match; with true, both active and
            // deactivated ones do.
            const string SQLcommandText = @"  SELECT e.ID,
                e.CustomerID,
                e.Title,
                e.FirstName,
                e.MiddleInitial,
                e.LastName,
                e.Deactivated,
                e.Email,
                e.UserName,
                ea.ForcePwChange,
                b.Badge

            FROM Employees AS e

            LEFT JOIN EmployeeAccess AS ea ON ea.EmployeeID = e.ID
            LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0
            
            WHERE e.Deactivated = 0 OR (e.Deactivated = 1 AND @deactivated = 1)
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@deactivated", SqlDbType.Bit, deactivated));

                List<AtcEmployee> toReturn = new List<AtcEmployee>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each row is parsed independently; rows for the same employee are not
                        // merged.
                        AtcEmployee liveEmployee = ParseEmployee(dr);

                        toReturn.Add(liveEmployee);
                    }
                }

                // An empty array, never null, when no employee matches.
                return toReturn.ToArray();
            }
        }

        /// <summary>
        /// Gets the employee with the specified internal employee ID
        /// </summary>
        /// <param name="employeeId">Internal ID of employee to retrieve</param>
        /// <returns>Matching employee object, null if not found</returns>
        public AtcEmployee GetEmployeeByEmployeeId(int employeeId)
        {
            const string SQLcommandText = @"  SELECT e.ID,
                e.CustomerID,
                e.Title,
                e.FirstName,
                e.MiddleInitial,
                e.LastName,
                e.Deactivated,
                e.Email,
                e.UserName,
                ea.ForcePwChange,
                b.Badge

            FROM Employees AS e

            LEFT JOIN EmployeeAccess AS ea ON ea.EmployeeID = e.ID
            LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0
            
            WHERE e.ID = @employeeId
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    // Only the first row is parsed, so an employee with several permanent badges
                    // gets whichever badge row comes first. No row gives null.
                    return dr.Read() ? ParseEmployee(dr) : null;
                }
            }
        }

        /// <summary>
        /// Gets the employee with the specified customerId (the employee Id number in the hospital)
        /// </summary>
        /// <param name="customerId">Customer ID (external employee ID) of employee to retrieve</param>
        /// <returns>Matching employee object, null if not found</returns>
        public AtcEmployee GetEmployeeByEmployeeNumber(string customerId)
        {
            // A null, empty or whitespace-only number returns null without running any query.
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return null;
            }

            const string SQLcommandText = @"  SELECT e.ID,
                e.CustomerID,
                e.Title,
                e.FirstName,
                e.MiddleInitial,
                e.LastName,
                e.Deactivated,
                e.Email,
                e.UserName,
                ea.ForcePwChange,
                b.Badge

            FROM Employees AS e

            LEFT JOIN EmployeeAccess AS ea ON ea.EmployeeID = e.ID
            LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0
            
            WHERE e.CustomerID = @customerId
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    // If several employees share the CustomerID, or one has several badge rows,
                    // only the first row returned is used.
                    return dr.Read() ? ParseEmployee(dr) : null;
                }
            }
        }

        /// <summary>
        /// Parses an atc employee from the database row
        /// </summary>
        /// <param name="dr">Row to parse</param>
        /// <returns>Created employee</returns>
        private static AtcEmployee ParseEmployee(DbDataReader dr)
        {
            // The row must carry every column selected by the employee queries. ID and Deactivated
            // are converted without DBNull checks, while the text fields turn DBNull into null.
            // Password and AdminProfile are always left null. ForcePasswordChange is false when
            // the employee has no EmployeeAccess row or the flag is NULL. CustomerID becomes
            // EmployeeNumber.
            AtcEmployee toReturn = new AtcEmployee
                                       {
                                           EmployeeId = Convert.ToInt32(dr["ID"]),
                                           EmployeeNumber = Convert.IsDBNull(dr["CustomerID"]) ? null : Convert.ToString(dr["CustomerID"]),
                                           UserName = Convert.IsDBNull(dr["UserName"]) ? null : Convert.ToString(dr["UserName"]),
                                           Password = null,
                                           ForcePasswordChange = !Convert.IsDBNull(dr["ForcePwChange"]) && Convert.ToBoolean(dr["ForcePwChange"]),
                                           BadgeNumber = Convert.IsDBNull(dr["Badge"]) ? null : Convert.ToString(dr["Badge"]),
                                           Title = Convert.IsDBNull(dr["Title"]) ? null : Convert.ToString(dr["Title"]),
                                           FirstName = Convert.IsDBNull(dr["FirstName"]) ? null : Convert.ToString(dr["FirstName"]),
                                           MiddleInitial = Convert.IsDBNull(dr["MiddleInitial"]) ? null : Convert.ToString(dr["MiddleInitial"]),
                                           LastName = Convert.IsDBNull(dr["LastName"]) ? null : Convert.ToString(dr["LastName"]),
                                           Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                           AdminProfile = null,
                                           Email = Convert.IsDBNull(dr["Email"]) ? null : Convert.ToString(dr["Email"])
                                       };
            return toReturn;
        }

        /// <summary>
        /// Gets event logs between the specified index values, inclusive
        /// </summary>
        /// <param name="fromIndex">Index to start with</param>
        /// <param name="toIndex">Index to end with</param>
        /// <returns>Array of event logs</returns>
        public AtcLogEvent[] GetEventLogs(int fromIndex, int toIndex)
        {
            // Both bounds are inclusive: fromIndex 10 and toIndex 12 return whichever events with
            // IDs 10, 11 and 12 exist, and a fromIndex above toIndex returns none. The source
            // location and its device are left-joined, so events without a device still appear
            // with a NULL serial. There is no ORDER BY, so rows come back in database order.
            const string SQLcommandText = @"  SELECT e.ID,
                e.EventTime,
                e.ActionID,
                e.ToolID,
                d.SerialNumber,
                lt.LegacyID,
                lt.SerialNumber AS LegacySerial,
                e.EmployeeID,
                e.LocationDestID,
                e.LocationGenericID,
                e.Drawer,
                e.AffectedEmployeeID,
                e.WorkOrder,
                e.Data

            FROM EventLog AS e 

            LEFT JOIN Locations AS l ON l.ID = e.LocationSourceID
            LEFT JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = e.ToolID
            
            WHERE e.ID >= @fromIndex AND e.ID <= @toIndex
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@fromIndex", SqlDbType.Int, fromIndex));
                command.Parameters.Add(DalFactory.GetDbParameter("@toIndex", SqlDbType.Int, toIndex));

                List<AtcLogEvent> toReturn = new List<AtcLogEvent>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The parsing rules, including the legacy swap, are shared with the
                        // date-range query through ParseLogEvent.
                        AtcLogEvent logEvent = ParseLogEvent(dr);
                        toReturn.Add(logEvent);
                    }
                }

                // Null rather than an empty array when no event falls in the range.
                return toReturn.Count > 0 ? toReturn.ToArray() : null;
            }
        }

        /// <summary>
        /// Gets event logs between the dates, inclusive
        /// </summary>
        /// <param name="fromDate">Date to start with</param>
        /// <param name="toDate">Date to end with</param>
        /// <param name="filter">Actions to include. Null or empty array for all.</param>
        /// <returns>Array of event logs</returns>
        public AtcLogEvent[] GetEventLogRangeByDates(DateTime fromDate, DateTime toDate, int[] filter)
        {
            // Same columns as the index query, bounded by EventTime and inclusive at both ends.
            // The DateTime bounds are compared exactly as given, with no time-zone conversion
            // here.
            const string SQLcommandText = @"  SELECT e.ID,
                e.EventTime,
                e.ActionID,
                e.ToolID,
                d.SerialNumber,
                lt.LegacyID,
                lt.SerialNumber AS LegacySerial,
                e.EmployeeID,
                e.LocationDestID,
                e.LocationGenericID,
                e.Drawer,
                e.AffectedEmployeeID,
                e.WorkOrder,
                e.Data

            FROM EventLog AS e 

            LEFT JOIN Locations AS l ON l.ID = e.LocationSourceID
            LEFT JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = e.ToolID
            
            WHERE e.EventTime >= @fromDate AND e.EventTime <= @toDate
            ";

            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                // Both bounds are sent as SQL Server datetime values. That type cannot hold
                // DateTime.MinValue, so passing it as a bound fails when the command executes.
                command.Parameters.Add(DalFactory.GetDbParameter("@fromDate", SqlDbType.DateTime, fromDate));
                command.Parameters.Add(DalFactory.GetDbParameter("@toDate", SqlDbType.DateTime, toDate));

                List<AtcLogEvent> toReturn = new List<AtcLogEvent>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The action filter runs in C# after each row is read, so every event in
                        // the date range is fetched from the database. Example: a filter of [2, 5]
                        // keeps rows with ActionID 2 or 5 and skips a row with ActionID 3. A null
                        // or empty filter keeps them all. Contains is the LINQ extension on the
                        // array.
                        if (filter == null || filter.Length == 0 || filter.Contains(Convert.ToInt32(dr["ActionID"])))
                        {
                            toReturn.Add(ParseLogEvent(dr));
                        }
                    }
                }

                // Null rather than an empty array when no event passes both the date range and the
                // filter.
                return toReturn.Count > 0 ? toReturn.ToArray() : null;
            }
        }

        /// <summary>
        /// Parses log event row
        /// </summary>
        /// <param name="dr">data reader</param>
        /// <returns>Parsed log event</returns>
        private static AtcLogEvent ParseLogEvent(DbDataReader dr)
        {
            // ToolId and SerialNumber are chosen in three cases. No ToolID gives null for both; a
            // tool with a LegacyTools row gives LegacyID and LegacySerial; any other tool gives
            // ToolID with the serial of the device at the event's source location. Example: ToolID
            // 42 with legacy ID 1005 is reported as 1005. LocationDestID becomes ParentId and
            // LocationGenericID becomes ChildId, while ID, EventTime and ActionID are read without
            // DBNull checks.
            AtcLogEvent logEvent = new AtcLogEvent
                                       {
                                           EventId = Convert.ToInt32(dr["ID"]),
                                           EventTime = Convert.ToDateTime(dr["EventTime"]),
                                           ActionId = Convert.ToInt32(dr["ActionID"]),
                                           ToolId = Convert.IsDBNull(dr["ToolID"]) ? (int?)null : Convert.IsDBNull(dr["LegacyID"]) ? Convert.ToInt32(dr["ToolID"]) : Convert.ToInt32(dr["LegacyID"]),
                                           SerialNumber = Convert.IsDBNull(dr["ToolID"]) ? null : Convert.IsDBNull(dr["LegacyID"]) ? Convert.ToString(dr["SerialNumber"]) : Convert.ToString(dr["LegacySerial"]),
                                           EmployeeId = Convert.IsDBNull(dr["EmployeeID"]) ? (int?)null : Convert.ToInt32(dr["EmployeeID"]),
                                           ParentId = Convert.IsDBNull(dr["LocationDestID"]) ? (int?)null : Convert.ToInt32(dr["LocationDestID"]),
                                           ChildId = Convert.IsDBNull(dr["LocationGenericID"]) ? (int?)null : Convert.ToInt32(dr["LocationGenericID"]),
                                           Drawer = Convert.IsDBNull(dr["Drawer"]) ? (int?)null : Convert.ToInt32(dr["Drawer"]),
                                           AffectedEmployeeId = Convert.IsDBNull(dr["AffectedEmployeeID"]) ? (int?)null : Convert.ToInt32(dr["AffectedEmployeeID"]),
                                           WorkOrder = Convert.IsDBNull(dr["WorkOrder"]) ? null : Convert.ToString(dr["WorkOrder"]),
                                           Data = Convert.IsDBNull(dr["Data"]) ? null : Convert.ToString(dr["Data"])
                                       };
            return logEvent;
        }

        /// <summary>
        /// Gets the event log Ids that are obtainable by the database
        /// </summary>
        /// <returns>List of log Ids available</returns>
        public int[] GetEventlogIds()
        {
            // Reads every event ID in the table with no ordering, filter or paging. An empty table
            // gives an empty array.
            const string SQLcommandText = @"SELECT ID FROM EventLog
            ";
            using (DbCommand command = DalFactory.GetDbCommand(SQLcommandText, this.mDbConnection))
            {
                List<int> toReturn = new List<int>();
                using (DbDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // IDs are returned as database event IDs, the same values GetEventLogs
                        // takes as its index bounds.
                        int id = Convert.ToInt32(dr["ID"]);
                        toReturn.Add(id);
                    }
                }

                return toReturn.ToArray();
            }
        }

        /// <summary>
        /// Disposes of the connection to the database
        /// </summary>
        public void Dispose()
        {
            // Only the connection is closed here, because each method already disposed its own
            // commands and readers. DbConnection.Close may be called on a connection that is
            // already closed, so a second Dispose call has no further effect.
            if (this.mDbConnection != null)
            {
                this.mDbConnection.Close();
            }
        }
    }
}
