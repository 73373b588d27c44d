/*
 * Copies the service's data into a local database. Each step asks the file stream service for one
 * data type, decodes the returned bytes into a list and hands it to the matching *Db writer, which
 * stores it in bulk or one row at a time. SyncWithService sets the stream service and connection
 * that every step reads, then runs the steps in a fixed order. A summary of data types and row
 * counts builds up in mLog during the run and is logged once at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Database.UserDefinedFields;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.ServiceInterface;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// Fills this database from the service, one table at a time, through the service's database
    /// stream. The tables are expected to be empty. Each table has its own step, so a subclass can
    /// fetch a table for one location only, or leave a table out.
    /// </summary>
    public class DbSyncer
    {
        /// <summary>
        /// Supplies the stream token sent with every request.
        /// </summary>
        private readonly IStreamingInfo mInfo;
        /// <summary>
        /// Starts as the info's stream interface, so GetEmployeeUpdateFromBadge works before any
        /// sync; SyncWithService replaces it with the service it is given.
        /// </summary>
        private IFileStreamService mStreamService;

        /// <summary>
        /// Set by SyncWithService; the steps and every writer they create use this one connection.
        /// </summary>
        protected DbConnection mDbConnection;
        /// <summary>
        /// The ids come from the service, so they are written as they are, never made by this
        /// database.
        /// </summary>
        protected bool mUseServiceDb = false;
        /// <summary>
        /// Holds the summary of one run and is cleared at its start. Each Sync adds the data type
        /// name and WriteItemsToDbBulk adds the item count, giving for example DbSyncer: CustomText
        /// (12) Location (3).
        /// </summary>
        protected readonly StringBuilder mLog = new StringBuilder();

        public DbSyncer(IStreamingInfo info)
        {
            mInfo = info;
            mStreamService = info.StreamInterface;
        }

        /// <summary>
        /// The employee (with badges, profiles, groups and certifications) whose badge this is, as
        /// the service holds it, or null when no employee has it.
        /// </summary>
        public WcfEmployeeUpdate GetEmployeeUpdateFromBadge(string badge)
        {
            // The service answers with a list; FirstOrDefault gives null when that list is empty.
            return DeserializeStreamRequest<List<WcfEmployeeUpdate>>(new WcfEmployeeUpdateStreamRequest(badge)).FirstOrDefault();
        }

        /// <summary>
        /// Runs every step, in an order that stores each row after the rows it refers to.
        /// </summary>
        public void SyncWithService(IFileStreamService streamService, DbConnection dbConnection, WcfServiceInfo serviceInfo)
        {
            // The service and connection are set before any step runs, because every step reads
            // them; the log is reset so it holds only this run.
            mStreamService = streamService;
            mDbConnection = dbConnection;
            mLog.Clear();
            mLog.Append("DbSyncer: ");

            // If a step throws, the steps after it do not run and the summary is not logged.
            CustomTextSync();
            LocationsSync();
            LocationSettingsSync();
            EmployeesSync();
            ProfilesSync();
            UserDefinedFieldsSync();
            MasterToolsSync();
            AuditTypesSync();
            DevicesSync();
            DeviceParameterSync();
            ROIsSync();
            PocketsSync();
            PocketSignaturesSync();
            DrawerDataSync();
            PalletsSync();
            ToolsSync();
            CompartmentsSync();
            ToolParentChildsSync();
            IssuedToolsSync();
            ToolStatusSync();
            ToolMaintenancesSync();
            AssignedToolsSync();
            BatteriesSync();
            CustomizationSync();
            NotificationsSync();
            ReportsSync();
            ScheduledReportsSync();
            ServiceParametersSync();

            // Written only after the last step, so one run gives one log entry holding every type
            // and count.
            Common.Log.Write(mLog.ToString());
        }

        #region Stream access

        protected T DeserializeStreamRequest<T>(DbStreamDataTypes dataType)
        {
            return DeserializeStreamRequest<T>(new WcfDbStreamRequest { DataType = dataType });
        }

        /// <summary>
        /// The data key is sent with the type; what it selects is up to the service for that type.
        /// </summary>
        protected T DeserializeStreamRequest<T>(DbStreamDataTypes dataType, int dataKey)
        {
            return DeserializeStreamRequest<T>(new WcfDbStreamRequest { DataType = dataType, DataKey = dataKey });
        }

        /// <summary>
        /// The service writes the data gzipped or plain, as JSON or binary-formatted, by its own
        /// settings; the bytes themselves tell which, so they are read that way.
        /// </summary>
        protected T DeserializeStreamRequest<T>(WcfDbStreamRequest request)
        {
            // The whole response is copied into memory first, so its first bytes can be checked
            // before it is parsed.
            using (var stream = mStreamService.DbStream(request, mInfo.StreamToken))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                var data = buffer.ToArray();
                // 0x1F 0x8B are the two bytes every gzip stream starts with. Such data is
                // decompressed in memory, and the rest of the method works on the plain bytes.
                if (data.Length > 1 && data[0] == 0x1F && data[1] == 0x8B)
                {
                    using (var unzipped = new MemoryStream())
                    {
                        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                            gzip.CopyTo(unzipped);
                        data = unzipped.ToArray();
                    }
                }
                // A binary-formatted stream starts with its header record, type 0.
                var preferences = new ServicePreferences { DisableGZipStreaming = true, DisableBinaryFormatterStreaming = data.Length > 0 && data[0] != 0 };
                // StreamReceiver reads the plain bytes with the preferences just set. Gzip is off
                // because the data is already unpacked, and binary formatting is off whenever the
                // first byte is not 0; for empty data binary formatting stays on.
                using (var plain = new MemoryStream(data))
                    return new StreamReceiver(preferences).ExtractData<T>(plain);
            }
        }

        /// <summary>
        /// Writes the items with the writer's bulk Add when it has one, otherwise one by one.
        /// </summary>
        protected void WriteItemsToDbBulk<T>(List<T> items, object dbWriter)
        {
            // The count is logged even when there is nothing to write, as (0) for a null or empty
            // list.
            mLog.Append($"({items?.Count ?? 0}) ");
            if (items == null || items.Count == 0)
                return;
            // A writer with a public Add that takes a List<T>, such as CustomTextDb or
            // CustomizationDb, gets the whole list in one call. Other writers, such as ConfigDb,
            // are cast to IDbUpdater<T> and given each item in list order; a writer that is
            // neither makes the cast throw.
            var bulkAdd = dbWriter.GetType().GetMethod("Add", new[] { typeof(List<T>) });
            if (bulkAdd != null)
                bulkAdd.Invoke(dbWriter, new object[] { items });
            else
                items.ForEach(((IDbUpdater<T>)dbWriter).Add);
        }

        /// <summary>
        /// Subclasses can override this to show progress; the status is the GUIStrings or
        /// EnumStrings text that each step passes.
        /// </summary>
        protected virtual void SynchronizationStatusUpdated(string status)
        {
            Common.Log.Write("Synchronizing: " + status);
        }

        /// <summary>
        /// Every list step goes through here: report the status, log the data type name, fetch that
        /// type's list and write it.
        /// </summary>
        private void Sync<T>(string status, DbStreamDataTypes dataType, object dbWriter)
        {
            SynchronizationStatusUpdated(status);
            mLog.Append(dataType).Append(' ');
            WriteItemsToDbBulk(DeserializeStreamRequest<List<T>>(dataType), dbWriter);
        }

        #endregion

        #region Steps

        /// <summary>
        /// Texts come first: the other bulk writes only refer to them.
        /// </summary>
        protected virtual void CustomTextSync() => Sync<WcfCustomText>(GUIStrings.Data, DbStreamDataTypes.CustomText, new CustomTextDb(mDbConnection, mUseServiceDb));

        protected virtual void LocationsSync()
        {
            Sync<WcfLocation>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.Location, new LocationDb(mDbConnection, mUseServiceDb));
            // The links come parents first, so each one is added under a parent already in the tree.
            Sync<WcfIdRelation>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.LocationTree, new LocationTreeDb(mDbConnection));
        }

        /// <summary>
        /// What locations hold or point at: settings, file servers, generics, templates, contacts
        /// and favorites.
        /// </summary>
        protected virtual void LocationSettingsSync()
        {
            Sync<WcfConfig>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.Config, new ConfigDb(mDbConnection));
            Sync<WcfLocalFileServer>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.LocalFileServer, new LocalFileServerDb(mDbConnection, mUseServiceDb));
            Sync<WcfLocationGeneric>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.LocationGeneric, new LocationGenericDb(mDbConnection, mUseServiceDb));
            // The same writer is kept for a second pass over the templates.
            var templateDb = new LocationTemplateDb(mDbConnection, mUseServiceDb);
            Sync<WcfTemplateUpdate>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.LocationTemplate, templateDb);
            // The links are applied by Update only after every template row is stored, so a link
            // can refer to any template whatever its place in the list. These updates are not
            // counted in the summary.
            DeserializeStreamRequest<List<WcfTemplateUpdate>>(DbStreamDataTypes.LocationTemplateLinks).ForEach(templateDb.Update);
            Sync<WcfIdRelation>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.LocationsContacts, new LocationsContactsDb(mDbConnection));
            Sync<WcfIdRelation>(EnumStrings.HotLinkTargetTypes_LocationsTab, DbStreamDataTypes.LocationsFavorites, new LocationsFavoritesDb(mDbConnection));
        }

        protected virtual void EmployeesSync()
        {
            // Each relation list here follows both lists whose ids it pairs: EmployeesGroups comes
            // after employees and groups, and EmployeeCertifications after employees and
            // certifications.
            Sync<WcfShift>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.Shift, new ShiftsDb(mDbConnection, mUseServiceDb));
            Sync<WcfEmployee>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.Employee, new EmployeeDb(mDbConnection, mUseServiceDb));
            Sync<WcfEmployeePin>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.EmployeePin, new EmployeePinsDb(mDbConnection));
            Sync<WcfGroup>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.Group, new GroupDb(mDbConnection, mUseServiceDb));
            Sync<WcfIdRelation>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.EmployeesGroups, new EmployeesGroupsDb(mDbConnection));
            Sync<WcfCertification>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.Certification, new CertificationDb(mDbConnection, mUseServiceDb));
            Sync<WcfIdRelation>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.EmployeeCertifications, new EmployeeCertificationsDb(mDbConnection));
        }

        protected virtual void ProfilesSync()
        {
            // Runs after EmployeesSync and the location steps, so the employee, group and location
            // rows exist when the profile links are written.
            Sync<WcfProfile>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.ActiveProfile, new ProfileDb(mDbConnection, mUseServiceDb));
            Sync<WcfProfileGranting>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.PermissionsBestowal, new ProfilesGrantingDb(mDbConnection));
            Sync<WcfProfileToLocation>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.EmployeeLocationProfiles, new EmployeeLocationProfilesDb(mDbConnection));
            Sync<WcfProfileToLocation>(EnumStrings.HotLinkTargetTypes_EmployeesTab, DbStreamDataTypes.GroupsLocationsProfiles, new GroupsLocationsProfilesDb(mDbConnection));
        }

        /// <summary>
        /// The fields' columns are added to their tables before any row that fills them is written.
        /// </summary>
        protected virtual void UserDefinedFieldsSync()
        {
            // This step calls WriteItemsToDbBulk directly rather than Sync, so the summary gets
            // the count but no data type name, and AddColumn runs for each field only after all
            // field rows are stored.
            SynchronizationStatusUpdated(GUIStrings.Data);
            var fields = DeserializeStreamRequest<List<WcfUserDefinedField>>(DbStreamDataTypes.UserDefinedField);
            WriteItemsToDbBulk(fields, new UserDefinedFieldDb(mDbConnection, mUseServiceDb));
            fields.ForEach(f => f.AddColumn(mDbConnection));
        }

        protected virtual void MasterToolsSync()
        {
            var status = EnumStrings.HotLinkTargetTypes_ToolsTab;
            // Units, status, maintenance and verification types, and categories are written before
            // master tools; master tools are written before their data, maintenance, parent-child,
            // certification and category lists.
            Sync<WcfUnit>(status, DbStreamDataTypes.Unit, new UnitDb(mDbConnection, mUseServiceDb));
            Sync<WcfStatusType>(status, DbStreamDataTypes.StatusType, new StatusTypeDb(mDbConnection, mUseServiceDb));
            Sync<WcfMaintenanceType>(status, DbStreamDataTypes.MaintenanceType, new MaintenanceTypeDb(mDbConnection, mUseServiceDb));
            Sync<WcfVerification>(status, DbStreamDataTypes.Verification, new VerificationDb(mDbConnection, mUseServiceDb));
            Sync<WcfCategory>(status, DbStreamDataTypes.Category, new CategoryDb(mDbConnection, mUseServiceDb));
            // No cache is given, so the master tool columns follow the fields just stored.
            Sync<WcfMasterTool>(status, DbStreamDataTypes.MasterTool, new MasterToolDb(mDbConnection, mUseServiceDb, null));
            Sync<WcfMasterToolData>(status, DbStreamDataTypes.MasterToolData, new MasterToolsDataDb(mDbConnection));
            Sync<WcfMasterMaintenance>(status, DbStreamDataTypes.MasterMaintenance, new MasterMaintenanceDb(mDbConnection, mUseServiceDb));
            Sync<WcfMasterToolParentChild>(status, DbStreamDataTypes.MasterToolParentChild, new MasterToolsParentChildDb(mDbConnection));
            Sync<WcfIdRelation>(status, DbStreamDataTypes.MasterToolsCertifications, new MasterTools_CertificationsDb(mDbConnection));
            Sync<WcfIdRelation>(status, DbStreamDataTypes.CategoryMasterTools, new CategoryMasterToolsDb(mDbConnection));
            Sync<WcfIssueRule>(status, DbStreamDataTypes.IssueRule, new IssueRuleDb(mDbConnection));
            Sync<WcfDefaultTool>(status, DbStreamDataTypes.DefaultTool, new DefaultToolDb(mDbConnection, mUseServiceDb));
            // The white list is a plain list of strings, so its writer takes string items.
            Sync<string>(status, DbStreamDataTypes.WorkOrderPullWhiteList, new WorkOrderWhiteListDb(mDbConnection));
        }

        protected virtual void AuditTypesSync()
        {
            Sync<WcfAuditType>(GUIStrings.Data, DbStreamDataTypes.AuditType, new AuditTypeDb(mDbConnection, mUseServiceDb));
            Sync<WcfIdRelation>(GUIStrings.Data, DbStreamDataTypes.AuditTypesLocations, new AuditTypesLocationsDb(mDbConnection));
            Sync<WcfIdRelation>(GUIStrings.Data, DbStreamDataTypes.AuditTypesMaintenanceTypes, new AuditTypesMaintenanceTypesDb(mDbConnection));
            Sync<WcfIdRelation>(GUIStrings.Data, DbStreamDataTypes.AuditTypesStatusTypes, new AuditTypesStatusTypesDb(mDbConnection));
            Sync<WcfAutomation>(GUIStrings.Data, DbStreamDataTypes.Automation, new AutomationDb(mDbConnection, mUseServiceDb));
        }

        /// <summary>
        /// Devices are written before the parameter, ROI, pocket and drawer data steps that follow
        /// in SyncWithService.
        /// </summary>
        protected virtual void DevicesSync() => Sync<WcfDevice>(GUIStrings.Devices, DbStreamDataTypes.Device, new DeviceDb(mDbConnection));

        protected virtual void DeviceParameterSync() => Sync<WcfParameter>(GUIStrings.Parameters, DbStreamDataTypes.DeviceParameters, new DeviceParametersDb(mDbConnection));

        protected virtual void ROIsSync() => Sync<WcfRoi>(GUIStrings.ROIs, DbStreamDataTypes.Roi, new RoiDb(mDbConnection, mUseServiceDb));

        protected virtual void PocketsSync() => Sync<WcfPocket>(GUIStrings.Pockets, DbStreamDataTypes.Pocket, new PocketsDb(mDbConnection, mUseServiceDb));

        protected virtual void PocketSignaturesSync() => Sync<WcfPocketSignature>(GUIStrings.Pockets, DbStreamDataTypes.PocketSignature, new PocketSignaturesDb(mDbConnection, -1));

        protected virtual void DrawerDataSync() => Sync<WcfDrawerData>(GUIStrings.Data, DbStreamDataTypes.DrawerData, new DrawerDataDb(mDbConnection));

        protected virtual void PalletsSync() => Sync<WcfPallet>(GUIStrings.Pallets, DbStreamDataTypes.Pallet, new PalletsDb(mDbConnection));

        protected virtual void ToolsSync() => Sync<WcfTool>(EnumStrings.HotLinkTargetTypes_ToolsTab, DbStreamDataTypes.Tool, new ToolsDb(mDbConnection, mUseServiceDb));

        protected virtual void CompartmentsSync() => Sync<WcfCompartment>(GUIStrings.Compartments, DbStreamDataTypes.Compartment, new CompartmentDb(mDbConnection, mUseServiceDb, true));

        protected virtual void ToolParentChildsSync() => Sync<WcfToolsParentChild>(GUIStrings.Kits, DbStreamDataTypes.ToolsParentChild, new ToolsParentChildDb(mDbConnection));

        protected virtual void IssuedToolsSync() => Sync<WcfIssuedTool>(GUIStrings.ToolsIssued, DbStreamDataTypes.IssuedTool, new IssuedToolDb(mDbConnection));

        protected virtual void ToolStatusSync() => Sync<WcfToolStatus>(GUIStrings.Status, DbStreamDataTypes.ToolStatus, new ToolStatusDb(mDbConnection));

        protected virtual void ToolMaintenancesSync() => Sync<WcfToolMaintenance>(GUIStrings.ToolMaintenance, DbStreamDataTypes.ToolMaintenance, new ToolMaintenanceDb(mDbConnection));

        protected virtual void AssignedToolsSync() => Sync<WcfIdRelation>(GUIStrings.AssignedTools, DbStreamDataTypes.AssignedTools, new AssignedToolsDb(mDbConnection));

        protected virtual void BatteriesSync() => Sync<WcfBattery>(GUIStrings.Batteries, DbStreamDataTypes.Battery, new BatteryDb(mDbConnection));

        protected virtual void CustomizationSync()
        {
            // One writer is kept for the customizations and both relation lists.
            var customizationDb = new CustomizationDb(mDbConnection, mUseServiceDb);
            Sync<WcfCustomization>(GUIStrings.CustomSettings, DbStreamDataTypes.Customization, customizationDb);
            // The relation lists go to the bulk helper after the customizations are stored, not
            // through WriteItemsToDbBulk, so their counts are not in the summary; an empty list
            // writes nothing.
            customizationDb.AddEmployeeRelations(DeserializeStreamRequest<List<WcfCustomizationRelation>>(DbStreamDataTypes.Customization_EmployeeRelation));
            customizationDb.AddLocationRelations(DeserializeStreamRequest<List<WcfCustomizationRelation>>(DbStreamDataTypes.Customization_LocationRelation));
        }

        protected virtual void NotificationsSync() => Sync<WcfNotification>(GUIStrings.Data, DbStreamDataTypes.Notifications, new NotificationsDb(mDbConnection, mUseServiceDb));

        protected virtual void ReportsSync() => Sync<WcfReport>(GUIStrings.Data, DbStreamDataTypes.Report, new ReportDb(mDbConnection, mUseServiceDb));

        protected virtual void ScheduledReportsSync() => Sync<WcfScheduledReport>(GUIStrings.Data, DbStreamDataTypes.ScheduledReport, new ScheduledReportDb(mDbConnection, mUseServiceDb));

        protected virtual void ServiceParametersSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Parameters);
            // The service parameters arrive as a single object rather than a list and are handed
            // to UpdateServiceParameters whole; nothing is added to the summary.
            new ServiceParametersDb(mDbConnection).UpdateServiceParameters(DeserializeStreamRequest<WcfServiceParameters>(DbStreamDataTypes.ServiceParameters));
        }

        #endregion
    }
}
