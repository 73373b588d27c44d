/*
 * Reads per-location configuration rows from Configs, keyed by LocationID, into WcfConfig objects.
 * Each column is mapped to a property, and integer columns are cast to their enums. Besides
 * primary-key lookups, GetAppliedConfigForLocationId finds which config governs a location. It
 * joins LocationsClosure from that location to its ancestors and keeps the nearest ancestor, by
 * smallest Depth, that has a Configs row. Local id allocation is refused because the key is a
 * location id.
 */
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Collections.Generic;

namespace Database.Getters
{
    public class WcfConfigGetter : AbstractGetter<WcfConfig>
    {
        public override string Table { get; } = "Configs";
        protected override string LocalAlias { get; } = "cfg";
        /// <summary>
        /// ExtractFromDataReader reads columns by these same names, so a renamed column must change
        /// in both places.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>() {
            "LocationID", "OptionsSerialized", "LocalFileServerId", "ArchiveImageOpenSaved", "ArchiveImageCloseSaved", 
            "DualAuditForce", "ReturnOthersToolPrompt", "InactivityTimeoutSeconds", "DrawerOpenTimeoutSeconds", "CribSessionTimeoutSeconds", 
            "AdminSessionTimeoutSeconds", "PortalSessionTimeoutSeconds", "LockAtDrawerOpenTimeout", "CompleteDrawerOpenForce", "Language", 
            "WorkOrderEntryEnabled", "VerifyRequires2ndBadge", "AuditDrawerConfirm", "AuditToolConfirm", "ArchiveImageQuality", 
            "LogOutAlertWarning", "AudioAlertLevel", "RequireEmployeeSignature", "IssuedToolLockOut", "CompleteCribSessionOnBadgeScan", 
            "RequireKitLocationInspection", "WorkLocationPromptOptions", "ToolCribNoAttendantSessions", "LockerHubAllowMultiSelectReturn",
            "ToolScanActions", "ToolConfirms",  "RebootDayTimeMinutes", "WorkOrderUiOption","ZoomIdEnabled","TambourImage",
            "KeylessEntryInactivityTimeoutSeconds" };

        public WcfConfigGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }



        /// <summary>
        /// The key name joins Alias with the column, e.g. an Alias of cfg gives cfg_LocationID.
        /// </summary>
        internal override string PrimaryKey => Alias + "_LocationID";
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>()
            {
                new Tuple<string, DbParameter>(Alias + ".LocationID = @targetId", DalFactory.GetDbParameter("@targetId", SqlDbType.Int, key)),
            };
        }

        public override int GetMaxId()
        {
            return GetMaxId("LocationID");
        }
        /// <summary>
        /// Config rows take the location's id, so no local id is allocated and every call throws
        /// NotSupportedException.
        /// </summary>
        public override int GetNextAvailableLocalId()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the nearest config up the location tree, or null when neither the location nor
        /// any ancestor has one.
        /// </summary>
        public WcfConfig GetAppliedConfigForLocationId(int locationId)
        {
            // The query takes LocationsClosure rows whose Descendant is the target and joins each
            // Ancestor to Locations and then to Configs. Ancestors without a Configs row drop out
            // of the inner join. Ascending Depth then puts the closest configured ancestor first.
            // Example: location 7 with closure rows at depths 0, 1 and 2, where only the depth 1
            // and depth 2 ancestors have configs, returns the depth 1 config.
            string query = DalFactory.SelectTop($@"
                {Selects} FROM LocationsClosure AS lc
                INNER JOIN Locations ON Locations.Id = lc.Ancestor
                INNER JOIN {Table} AS {Alias} ON {Alias}.LocationId = Locations.Id
                WHERE lc.Descendant = @targetLocationId
                ORDER BY lc.Depth ASC", "1");

            // Capacity 1 matches the single parameter the query uses.
            List<DbParameter> dbParameters = new List<DbParameter>(1)
            {
                DalFactory.GetDbParameter("@targetLocationId", SqlDbType.Int, locationId)
            };

            // The query already limits itself to one row; FirstOrDefault turns an empty result
            // into null.
            return Get(query, dbParameters).FirstOrDefault();
        }

        public override WcfConfig ExtractFromDataReader(DbDataReader dr)
        {
            // A null LocationID means the row holds no config, so no object is built.
            int? locationId = ReadNullableInt(dr, "LocationID");
            if (locationId == null)
                return null;

            return new WcfConfig
            {
                LocationId = locationId.Value,
                OptionsSerialized = ReadString(dr, "OptionsSerialized"),
                LocalFileServerId = ReadNullableInt(dr, "LocalFileServerId"),
                ArchiveImageOpenSaved = ReadBoolean(dr, "ArchiveImageOpenSaved"),
                ArchiveImageCloseSaved = ReadBoolean(dr, "ArchiveImageCloseSaved"),
                ReturnOthersToolPrompt = ReadBoolean(dr, "ReturnOthersToolPrompt"),
                InactivityTimeoutSeconds = ReadInt(dr, "InactivityTimeoutSeconds"),
                DrawerOpenTimeoutSeconds = ReadInt(dr, "DrawerOpenTimeoutSeconds"),
                CribSessionTimeoutSeconds = ReadInt(dr, "CribSessionTimeoutSeconds"),
                AdminSessionTimeoutSeconds = ReadInt(dr, "AdminSessionTimeoutSeconds"),
                PortalSessionTimeoutSeconds = ReadInt(dr, "PortalSessionTimeoutSeconds"),
                LockAtDrawerOpenTimeout = ReadBoolean(dr, "LockAtDrawerOpenTimeout"),
                CompleteDrawerOpenForce = ReadBoolean(dr, "CompleteDrawerOpenForce"),
                Language = (Languages)ReadInt(dr, "Language"),
                WorkOrderEntryEnabled = ReadBoolean(dr, "WorkOrderEntryEnabled"),
                VerifyRequires2ndBadge = ReadBoolean(dr, "VerifyRequires2ndBadge"),
                ArchiveImageQuality = ReadInt(dr, "ArchiveImageQuality"),
                LogOutAlertWarning = ReadInt(dr, "LogOutAlertWarning"),
                AudioAlertLevel = (AudioAlertLevel)ReadInt(dr, "AudioAlertLevel"),
                RequireEmployeeSignature = ReadBoolean(dr, "RequireEmployeeSignature"),
                IssuedToolLockOut = (IssuedToolLockOutMode)ReadInt(dr, "IssuedToolLockOut"),
                CompleteCribSessionOnBadgeScan = ReadBoolean(dr, "CompleteCribSessionOnBadgeScan"),
                RequireKitLocationInspection = ReadBoolean(dr, "RequireKitLocationInspection"),
                WorkLocationPromptOptions = (WorkLocationPromptOptions)ReadInt(dr, "WorkLocationPromptOptions"),
                ToolCribNoAttendantSessions = ReadBoolean(dr, "ToolCribNoAttendantSessions"),
                LockerHubAllowMultiSelectReturn = ReadBoolean(dr, "LockerHubAllowMultiSelectReturn"),
                ToolScanActions = (ToolScanActionOptions)ReadInt(dr, "ToolScanActions"),
                ToolConfirms = (ToolConfirmOptions)ReadInt(dr, "ToolConfirms"),
                RebootDayTimeMinutes = ReadNullableInt(dr, "RebootDayTimeMinutes"),
                WorkOrderUiOption = (WorkOrderUiOptions)ReadInt(dr, "WorkOrderUiOption"),
                ZoomIdEnabled = ReadBoolean( dr,"ZoomIdEnabled"),
                TambourImage = (TambourImageModes)ReadInt(dr, "TambourImage"),
                KeylessEntryInactivityTimeoutSeconds = ReadInt(dr, "KeylessEntryInactivityTimeoutSeconds"),
            };
        }
    }
}
