/*
 * Describes the schema as data. Tables() builds a fresh list of Table entries, each a name with
 * space-separated column definitions. CreateTableDdl turns one entry into a CREATE TABLE
 * statement: ColumnDdl and SqlType rewrite each definition for the current engine, and the first
 * "id" column adds DalFactory's identity key constraint. DatabaseCreationScripting walks Tables()
 * in order and appends each statement to its full setup script. The parsing helpers rely on the
 * format "name type rest", so every column definition needs at least a name and a type token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace Database
{
    /// <summary>
    /// The tables both databases hold, as read back from the getters, the *Db writers and the SQL
    /// text. One table is a name plus its column definitions "Name type [more]", where the type
    /// token "id" is the identity key, "bigint", "str", "max" and "dec" go through DalFactory's
    /// engine helpers, and any other type is written as it stands. An entry starting with
    /// "PRIMARY KEY" is a table constraint. The list is built on each call, so the DDL follows
    /// DalFactory.SQLEngine at that time.
    /// </summary>
    internal static class DatabaseSchema
    {
        /// <summary>
        /// Kept as a constant so code outside the list can name this table. As declared below, it
        /// is keyed by Name and holds one value column for each kind of value: text, date, integer,
        /// float and bit.
        /// </summary>
        public const string ParametersTable = "Parameters";

        /// <summary>
        /// Holds the raw definitions unchanged; engine types are worked out only when DDL is asked
        /// for. A definition can still embed engine text of its own, as EmployeeAccess does with
        /// DalFactory.VARCHAR_CS.
        /// </summary>
        internal class Table
        {
            /// <summary>
            /// Columns keep the order given, and that is the order of the CREATE TABLE column list.
            /// </summary>
            public Table(string name, IEnumerable<string> columns)
            {
                Name = name;
                // ToList enumerates the sequence once, so a lazily built list, such as the
                // language columns joined with Concat, is fixed here and not re-evaluated on later
                // reads.
                Columns = columns.ToList();
            }

            public string Name { get; }
            public List<string> Columns { get; }

            public static bool IsConstraint(string definition)
            {
                // The prefix test is ordinal and anchored at the start. So "Name str NOT NULL
                // PRIMARY KEY" is a column with an inline key, while "PRIMARY KEY (Ancestor,
                // Descendant)" is a constraint.
                return definition.StartsWith("PRIMARY KEY", StringComparison.Ordinal);
            }

            public static string ColumnName(string definition)
            {
                // Everything before the first space, for example "ID" from "ID id". A definition
                // with no space is returned whole.
                return definition.Split(' ')[0];
            }

            /// <summary>
            /// The definition with its type token turned into the engine's type. For example,
            /// "Name str NOT NULL" gives "Name nvarchar(255) NOT NULL" on SQL Server and
            /// "Name nvarchar(255) COLLATE NOCASE NOT NULL" on SQLite.
            /// </summary>
            public static string ColumnDdl(string definition)
            {
                // A constraint has no name or type token, so it is passed through unchanged
                // instead of being split.
                if (IsConstraint(definition))
                    return definition;
                // At most three parts, so a tail such as "NOT NULL DEFAULT 0" stays one string. A
                // one-word column definition has no parts[1], and the indexer throws.
                var parts = definition.Split(new[] { ' ' }, 3);
                var ddl = parts[0] + " " + SqlType(parts[1]);
                // Example: "ID id" splits into two parts and gives "ID " followed by
                // DalFactory.IDENTITY with nothing after it. "Quantity dec" gives "Quantity
                // decimal(18,4)".
                return parts.Length > 2 ? ddl + " " + parts[2] : ddl;
            }

            public string CreateTableDdl()
            {
                // Finds the first non-constraint column whose second token is exactly "id". Only
                // that column is named in the key constraint, although SqlType turns every "id"
                // token into the identity type.
                var identity = Columns.FirstOrDefault(c => !IsConstraint(c) && c.Split(' ')[1] == "id");
                // DalFactory.SCHEMA is prefixed to the name with no separator added here. The
                // constraint text is appended straight after the last column definition, inside
                // the closing parenthesis. Example: Categories gives CREATE TABLE, the schema
                // prefix and Categories, then "(ID" with the identity type, ", Name" with the
                // 255-character type, then the constraint on ID and ")".
                return $"CREATE TABLE {DalFactory.SCHEMA}{Name} ({string.Join(", ", Columns.Select(ColumnDdl))}"
                       + (identity == null ? string.Empty : DalFactory.IDENTITY_PK_CONSTRAINT(Name, ColumnName(identity)))
                       + ")";
            }

            /// <summary>
            /// Only these exact lower-case tokens are mapped. Every other token, such as int, bit,
            /// datetime or float, or the text DalFactory.VARCHAR_CS returns, is written as it
            /// stands.
            /// </summary>
            private static string SqlType(string token)
            {
                switch (token)
                {
                    // Only the column type; the primary key for it is added separately by
                    // CreateTableDdl.
                    case "id":
                        return DalFactory.IDENTITY;
                    case "bigint":
                        return DalFactory.LONG_INT();
                    // Applies to key columns as well, such as Parameters.Name and
                    // Devices.SerialNumber, so their uniqueness and comparisons follow whatever
                    // collation NVARCHAR_CI gives.
                    case "str":
                        return DalFactory.NVARCHAR_CI(255);
                    // Unbounded text, used for serialized data, notes, descriptions and each
                    // language column.
                    case "max":
                        return DalFactory.NVARCHAR_MAX();
                    case "dec":
                        // The same fixed precision on both engines: 18 digits, 4 of them after the
                        // point. Used by the quantity, minimum, maximum and reorder columns.
                        return "decimal(18,4)";
                    default:
                        return token;
                }
            }
        }

        /// <summary>
        /// Shorthand for tables whose columns are all literals. The two text tables call the Table
        /// constructor directly, because their column lists are built with Concat.
        /// </summary>
        private static Table T(string name, params string[] columns)
        {
            return new Table(name, columns);
        }

        /// <summary>
        /// Culture codes of the supported languages in Languages order, for example "en", "fr".
        /// </summary>
        private static IEnumerable<string> LanguageCodes()
        {
            // The enum is read at each call, so a new Languages value adds a column to CustomText
            // and EventLogActions in any DDL built afterwards.
            return Enum.GetValues(typeof(Languages)).Cast<Languages>().Select(l => l.ToCultureString());
        }

        /// <summary>
        /// Returns new list and Table objects on every call, so a caller may change them without
        /// affecting later calls. The order is the order of the CREATE TABLE statements in the full
        /// creation script.
        /// </summary>
        public static List<Table> Tables()
        {
            // No entry declares a foreign key, so the creation order is not constrained by
            // references. Some tables, such as Badges, Tags and EmployeeCertifications, declare no
            // key at all. EventLogActions names its language columns with upper-case codes, while
            // CustomText uses the lower-case codes as returned.
            return new List<Table>
            {
                T(ParametersTable, "Name str NOT NULL PRIMARY KEY", "ValueText max", "ValueDateTime datetime", "ValueLong int", "ValueDouble float", "ValueBoolean bit"),

                // Text: one column per language, named by its culture code.
                new Table("CustomText", new[] { "ID id", "Localized bit NOT NULL DEFAULT 0" }.Concat(LanguageCodes().Select(c => c + " max"))),
                new Table("EventLogActions", new[] { "ActionID int NOT NULL PRIMARY KEY" }.Concat(LanguageCodes().Select(c => c.ToUpperInvariant() + " max"))),

                // Locations and their tree: LocationsClosure holds one row per ancestor and
                // descendant pair, with a depth 0 row for each location itself.
                T("Locations", "ID id", "LocationType int NOT NULL", "Deactivated bit NOT NULL DEFAULT 0", "CustomerID str", "Name str", "TemplateID int", "Notes max"),
                T("LocationsClosure", "Ancestor int NOT NULL", "Descendant int NOT NULL", "Depth int NOT NULL", "PRIMARY KEY (Ancestor, Descendant)"),
                T("LocationsContacts", "LocationID int NOT NULL", "EmployeeID int"),
                T("LocationsFavorites", "LocationID int NOT NULL", "FavoriteID int NOT NULL"),
                T("LocationGenerics", "ID id", "Name str", "Types int"),
                T("LocationTemplates", "ID id", "Name str"),
                T("LocationTemplates_Generics", "TemplateID int NOT NULL", "GenericID int NOT NULL", "WorkOrderEnabled bit NOT NULL DEFAULT 0"),
                T("Configs", "LocationID int NOT NULL PRIMARY KEY", "OptionsSerialized max", "LocalFileServerId int", "ArchiveImageOpenSaved bit", "ArchiveImageCloseSaved bit",
                    "DualAuditForce bit DEFAULT 0", "ReturnOthersToolPrompt bit", "InactivityTimeoutSeconds int", "DrawerOpenTimeoutSeconds int", "CribSessionTimeoutSeconds int",
                    "AdminSessionTimeoutSeconds int", "PortalSessionTimeoutSeconds int", "LockAtDrawerOpenTimeout bit", "CompleteDrawerOpenForce bit", "Language int",
                    "WorkOrderEntryEnabled bit", "VerifyRequires2ndBadge bit", "AuditDrawerConfirm bit DEFAULT 0", "AuditToolConfirm bit DEFAULT 0", "ArchiveImageQuality int",
                    "LogOutAlertWarning int", "AudioAlertLevel int", "RequireEmployeeSignature bit", "IssuedToolLockOut int", "CompleteCribSessionOnBadgeScan bit",
                    "RequireKitLocationInspection bit", "WorkLocationPromptOptions int", "ToolCribNoAttendantSessions bit", "LockerHubAllowMultiSelectReturn bit",
                    "ToolScanActions int", "ToolConfirms int", "RebootDayTimeMinutes int", "WorkOrderUiOption int", "ZoomIdEnabled bit", "TambourImage int",
                    "KeylessEntryInactivityTimeoutSeconds int"),
                T("LocalFileServers", "ID id", "ServerPath max", "Notes max"),
                T("Devices", "SerialNumber str NOT NULL PRIMARY KEY", "SoftwareVersion str", "LastConnect datetime", "InventoryLocationID int NOT NULL", "ToolID int",
                    "DetectionTolerance int", "PcInfo max", "OsVersion max", "HwInfo max"),
                T("DeviceTokens", "Subject str NOT NULL", "IssuedAt bigint", "NotBefore bigint", "Expires bigint"),
                T("Sessions", "LocationID int NOT NULL", "SessionID int NOT NULL", "SerialNumber str", "EndTimeString str"),

                // Employees, groups and the profiles that give them rights at locations. Profiles
                // gets one bit column per Permissions name from ProfilesTableFiller.
                T("Employees", "ID id", "Deactivated bit NOT NULL DEFAULT 0", "LastName str", "FirstName str", "MiddleInitial str", "Title str", "DisplayName str",
                    "CustomerID str", "UserName str", "HomeLocationID int", "ShiftID int", "ImageUpdated datetime", "Email str", "CellPhone str", "Carrier int", "Language int"),
                T("Badges", "Badge str NOT NULL", "EmployeeId int NOT NULL", "Temporary bit NOT NULL DEFAULT 0", "EndTime datetime"),
                T("EmployeeAccess", "EmployeeID int NOT NULL PRIMARY KEY", "PwHash " + DalFactory.VARCHAR_CS(255), "PwSalt " + DalFactory.VARCHAR_CS(255),
                    "NumFailedLogins int NOT NULL DEFAULT 0", "LastLogin datetime", "LastPwChange datetime", "ForcePwChange bit NOT NULL DEFAULT 0"),
                T("EmployeePins", "EmployeeId int NOT NULL PRIMARY KEY", "Hash max", "Salt max"),
                T("EmployeeTokens", "EmployeeId int NOT NULL PRIMARY KEY", "IssuedAt bigint", "NotBefore bigint", "Expires bigint"),
                T("EmployeeCertifications", "EmployeeId int NOT NULL", "CertificationId int NOT NULL"),
                T("Shifts", "ID id", "Name str", "StartTime int", "EndTime int", "DayCode int"),
                T("Groups", "ID id", "Deactivated bit NOT NULL DEFAULT 0", "Name str", "HomeLocationID int"),
                T("Employees_Groups", "EmployeeId int NOT NULL", "GroupId int NOT NULL"),
                T("Profiles", "ID id", "Name str", "ReplacementProfileId int", "Protected bit NOT NULL DEFAULT 0"),
                T("ProfilesGranting", "GrantingProfileId int NOT NULL", "TargetProfileId int NOT NULL"),
                T("Employees_Locations_Profiles", "EmployeeId int NOT NULL", "LocationId int NOT NULL", "ProfileId int NOT NULL"),
                T("Groups_Locations_Profiles", "GroupId int NOT NULL", "LocationId int NOT NULL", "ProfileId int NOT NULL"),
                T("UserDomains", "Domain str NOT NULL"),

                // Master tools, their definitions and data. MasterTools and Tools also get the
                // user-defined-field columns "User" plus six digits from UdfExtensions.AddColumn.
                T("MasterTools", "ID id", "Deactivated bit NOT NULL DEFAULT 0", "PartNumber str", "Description max", "IssueBehavior int NOT NULL DEFAULT 0", "ImageUpdated datetime",
                    "IssueUnit int", "ReturnVerify int", "IssueVerify int", "DefaultTolerance int", "RecordChildEvents bit NOT NULL DEFAULT 0",
                    "StatusOnTemplateMismatch bit NOT NULL DEFAULT 0"),
                T("MasterToolsData", "MasterToolID int NOT NULL PRIMARY KEY", "SignatureConstants max"),
                T("MasterToolsParentChild", "ParentId int NOT NULL", "ChildId int NOT NULL", "LocationGenericsId int", "MinQuantity dec", "ReloadQuantity dec"),
                T("MasterTools_Certifications", "MasterToolID int NOT NULL", "CertificationID int NOT NULL"),
                T("DefaultTools", "ID id", "PartNumber str", "Description max", "MasterIdDefault int", "IssueBehavior int NOT NULL DEFAULT 0"),
                T("Categories", "ID id", "Name str"),
                T("Categories_MasterTools", "CategoryId int NOT NULL", "MasterToolId int NOT NULL"),
                T("IssueRules", "CategoryId int NOT NULL PRIMARY KEY", "Name str", "RuleSerialized max"),
                T("Certifications", "ID id", "CustomTextID int", "PinRequired bit NOT NULL DEFAULT 0"),
                T("Units", "ID id", "CustomTextID int", "AllowDecimals bit NOT NULL DEFAULT 0"),
                T("Verifications", "ID id", "CustomTextID int", "Name str", "Description max", "ImageUpdated datetime", "SoundUpdated datetime",
                    "DualUserVerify bit NOT NULL DEFAULT 0", "Options int NOT NULL DEFAULT 0"),
                T("MaintenanceTypes", "ID id", "CustomTextID int"),
                T("MasterMaintenance", "ID id", "MasterToolID int NOT NULL", "MaintenanceTypeID int NOT NULL", "OverdueDays int", "OverdueMaintCycles int", "OverdueUses int",
                    "OverdueIssues int", "WarningDays int", "WarningMaintCycles int", "WarningUses int", "WarningIssues int", "InitialOverdueDays int"),
                T("UserDefinedFields", "ID id", "TargetTable int NOT NULL", "DataType int NOT NULL", "NameTextID int"),
                T("ToolQuantityMonitors", "LocationID int NOT NULL", "MasterToolID int NOT NULL", "Minimum dec", "Maximum dec", "ReorderPoint dec", "ReorderQuantity dec"),

                // Tools and their state.
                T("Tools", "ID id", "Deactivated bit NOT NULL DEFAULT 0", "PocketID int", "MasterToolID int NOT NULL", "DefaultToolID int", "HomeLocationID int",
                    "DeviceLocationID int", "CustomerID str", "SerialNumber str", "User01 str", "User02 str", "Quantity dec", "QuantityThreshold dec", "ColorTag int"),
                T("Tags", "Tag str", "ToolID int", "LocationID int", "MasterToolID int", "TrackingID int"),
                T("LegacyTools", "ToolID int NOT NULL", "LegacyID int", "SerialNumber str"),
                T("ToolsParentChild", "ParentId int NOT NULL", "ChildId int", "LocationGenericsId int", "TopParentId int"),
                T("IssuedTools", "ToolID int NOT NULL", "LoggingToolID int NOT NULL", "EmployeeID int NOT NULL", "LocationID int", "GenericID int", "WorkOrder str",
                    "IssuedTime datetime NOT NULL", "InTransit bit NOT NULL DEFAULT 0", "Quantity dec", "IssueBehavior int NOT NULL DEFAULT 0"),
                T("AssignedTools", "ToolId int NOT NULL", "EmployeeId int NOT NULL"),
                T("ToolStatus", "ToolID int NOT NULL", "StatusID int NOT NULL", "Info int", "EmployeeID int", "DateApplied datetime", "DataSerialized max"),
                T("StatusTypes", "ID int NOT NULL PRIMARY KEY", "NameTextID int", "AbbrevTextID int", "Background str", "SupportedDevices int NOT NULL DEFAULT 0",
                    "Protected bit NOT NULL DEFAULT 0", "GenerateWarning bit NOT NULL DEFAULT 0", "GenerateAlert bit NOT NULL DEFAULT 0", "HideIssuedTool bit NOT NULL DEFAULT 0",
                    "ReturnClearPrompt bit NOT NULL DEFAULT 0", "BlockSetPresent bit NOT NULL DEFAULT 0", "AndonCustomBehavior int NOT NULL DEFAULT 0",
                    "UndefinedState bit NOT NULL DEFAULT 0", "IssueLockOut int NOT NULL DEFAULT 0"),
                T("ToolMaintenance", "ToolID int NOT NULL", "MasterMaintenanceID int NOT NULL", "DateLastMaintenance datetime", "Cycles int", "Uses int", "Issues int",
                    "DueDate datetime", "WarningDate datetime"),
                T("PersonalTools", "ID id", "OwnerID int NOT NULL", "PartNumber str", "Description max", "Notes max", "StatusFlags bigint NOT NULL DEFAULT 0"),
                T("TrackingBags", "ID id"),
                T("ToolsInProcess", "ID id", "ToolID int", "PersonalToolID int", "TrackingID int", "StartTime datetime NOT NULL", "OriginatorID int NOT NULL",
                    "RespEmpID int NOT NULL", "LocationID int NOT NULL", "Compartment int", "DestLocationId int", "DestEmpId int"),
                T("ToolProcessHistory", "ID id", "ToolID int", "PersonalToolID int", "StartTime datetime NOT NULL", "CompletionTime datetime", "OriginatorID int NOT NULL"),
                T("WorkOrderWhiteList", "Name str NOT NULL"),

                // Device drawers, pockets and compartments.
                T("Pockets", "ID id", "LocationID int NOT NULL", "Drawer int NOT NULL", "Tolerance int", "ROIID int", "MasterToolID int", "FoamFilePartNumber str",
                    "FoamFileSNumber int"),
                T("PocketSignatures", "PocketID int NOT NULL", "TimeUpdated datetime", "TrainingType int NOT NULL", "Signature max", "Constants max"),
                T("Pallets", "LocationID int", "PalletPocketID int NOT NULL", "ToolPocketID int NOT NULL"),
                T("ROIs", "ID id", "X int NOT NULL", "Y int NOT NULL", "Width int NOT NULL", "Height int NOT NULL"),
                T("DrawerData", "DrawerNumber int NOT NULL PRIMARY KEY", "ValidCameraTraining bit NOT NULL DEFAULT 0", "CameraTrainingDateTime datetime",
                    "ValidSignatureTraining bit NOT NULL DEFAULT 0", "FullSignatureTrainingDateTime datetime", "HasIndividualSignatureTraining bit NOT NULL DEFAULT 0",
                    "IndividualSignatureTrainingDateTime datetime", "BadScan bit NOT NULL DEFAULT 0", "BadScanDateTime datetime"),
                T("Compartments", "ID id", "LocationID int NOT NULL", "CompartmentNumber int NOT NULL", "Type int NOT NULL DEFAULT 0", "ToolID int"),
                T("CompartmentEvents", "CompartmentID int NOT NULL", "DataSerialized max"),
                T("Batteries", "SerialNumber str NOT NULL", "Slot int", "UpsSlot bit NOT NULL DEFAULT 0", "LocationID int NOT NULL", "ChargeLevel int", "ChargeCapacity int",
                    "BatteryState int", "LastUpdatedTime datetime", "ManufacturingDate datetime", "TemperatureDegF float", "ChargingStatus int", "SafetyStatus int"),

                // Audit types and their links.
                T("AuditTypes", "ID id", "CustomTextID int", "Name str", "ConfirmationType int NOT NULL DEFAULT 0", "ToolType int NOT NULL DEFAULT 0",
                    "DualUser bit NOT NULL DEFAULT 0", "AssumeConfirm bit NOT NULL DEFAULT 0", "OptionsSerialized max"),
                T("AuditTypes_Locations", "AuditTypeID int NOT NULL", "LocationID int NOT NULL"),
                T("AuditTypes_MaintenanceTypes", "AuditTypeID int NOT NULL", "MaintenanceTypeID int NOT NULL"),
                T("AuditTypes_StatusTypes", "AuditTypeID int NOT NULL", "StatusTypeID int NOT NULL"),

                // Customizations, automations, reports and notifications.
                T("Customizations", "ID id", "CustomizationType int NOT NULL", "Name str", "OwnerId int", "SerializedData max"),
                T("EmployeeDefaultCustomizations", "EmployeeId int NOT NULL", "CustomizationType int NOT NULL", "CustomizationId int NOT NULL"),
                T("LocationDefaultCustomizations", "LocationId int NOT NULL", "CustomizationType int NOT NULL", "CustomizationId int NOT NULL"),
                T("Automations", "ID id", "Name str", "TriggerAction int NOT NULL", "ConditionalSerialized max", "ActionSerialized max"),
                T("Reports", "ID id", "Name str", "Description max", "ReportType int NOT NULL", "Owner int", "Data max"),
                T("ScheduledReports", "ID id", "Description max", "LocationId int NOT NULL", "DestEmployeeId int", "DestGroupId int", "ReportStandardId int",
                    "ReportCustomId int", "DayOfWeek int", "DayOfMonth int", "TimeOfDayMinutes int", "TimeZoneId str", "AttachmentType int", "DateTimeFormat str",
                    "Language int"),
                // Column order matters here: NotificationsDb copies deleted rows into a table
                // variable declared in this order.
                T("Notifications", "ID id", "SourceLocationID int NOT NULL", "DestEmployeeID int", "DestGroupID int", "StatusID int", "AllStatuses bit NOT NULL DEFAULT 0",
                    "Alerts bit NOT NULL DEFAULT 0", "SendEmail bit NOT NULL DEFAULT 0", "SendText bit NOT NULL DEFAULT 0"),

                // Event log and the queues that carry changes between service and devices.
                T("EventLog", "ID id", "EventTime datetime NOT NULL", "ActionID int NOT NULL", "ToolID int", "Drawer int", "RoiID int", "LocationSourceID int",
                    "LocationDestID int", "LocationGenericID int", "WorkOrder str", "ParentAffEmpID int", "ParentSourceID int", "ParentDestID int", "ParentGroupID int",
                    "EmployeeID int", "AffectedEmployeeID int", "GroupID int", "Quantity dec", "DataType int NOT NULL DEFAULT 0", "DataIdWas int", "DataIdIs int",
                    "Data max", "SessionID int", "ProcessID int", "DeviceID int", "AutomationComplete bit NOT NULL DEFAULT 0"),
                T("PendingUpdates", "ID id", "UpdateType int NOT NULL", "UpdateId int NOT NULL", "SecondaryId int NOT NULL DEFAULT 0", "ToolId int NOT NULL DEFAULT 0",
                    "LocationId int NOT NULL", "TimeUpdated datetime NOT NULL"),
                T("FileTransferRequests", "ID id", "Type int NOT NULL", "TypeIndex int NOT NULL DEFAULT 0", "SerialNumber str", "DownloadFromService bit NOT NULL DEFAULT 0",
                    "FileName max", "TimeStampTicks bigint NOT NULL DEFAULT 0", "StartTime datetime", "EndTime datetime", "StreamToken max"),
            };
        }
    }
}
