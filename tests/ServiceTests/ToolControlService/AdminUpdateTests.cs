using System;
using System.Collections.Generic;
using System.Linq;
using Database.Getters;
using Database.Update;
using Database.UserDefinedFields;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// The admin clients' master-data and configuration updates over NetTcp against SystemService on the
    /// stand-in, each read back through its getter, with its change in the event log and its callback to the admin.
    /// Mono's duplex channel takes the client's next request for the reply of the update's callback, so each update
    /// goes on a newly logged-in admin channel.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminUpdateTests
    {
        /// <summary>
        /// Shared by StartService, LogIn and Refusal, so every channel logs in as the employee made
        /// here.
        /// </summary>
        private const string Password = "Secret#1";

        /// <summary>The service, with an employee who has the Administrator profile at the root location.</summary>
        private static ServiceOnStandIn StartService(string name)
        {
            // Each test passes its own name, so no two tests share a service.
            var service = new ServiceOnStandIn(name);
            var admin = service.AddEmployee("ada", Password);
            using (var conn = service.OpenDatabase())
            {
                var profileId = new ProfileDb(conn).GetActiveIdByName("Administrator");
                // This grant is written straight to the database rather than through a service
                // update, so no admin callback is sent for it.
                new EmployeeLocationProfilesDb(conn).Add(new WcfProfileToLocation { OwnerID = admin.Id, ProfileID = profileId, LocationID = 1 });
            }
            return service;
        }

        /// <summary>
        /// Callers that do not watch callbacks get a fresh RecordingCallbacks, so the duplex
        /// channel always has a callback object.
        /// </summary>
        private static IAdminClientService LogIn(ServiceOnStandIn service, RecordingCallbacks callbacks = null)
        {
            var admin = service.Connect<IAdminClientService>(callbacks ?? new RecordingCallbacks());
            // Checking the log-in here makes a bad password fail at once, not later as a refused
            // update.
            Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", Password, null));
            return admin;
        }

        /// <summary>
        /// One update on a newly logged-in channel, with the callback named, when one is.
        /// </summary>
        private static void Update(ServiceOnStandIn service, Action<IAdminClientService> call, string callback = null)
        {
            // Kept here, not created inside LogIn, so WaitFor can watch the same object the
            // channel delivers to.
            var callbacks = new RecordingCallbacks();
            call(LogIn(service, callbacks));
            // Without a callback name, nothing waits and the test relies only on what it reads
            // back afterwards.
            if (callback != null)
                Assert.NotNull(callbacks.WaitFor(callback, TimeSpan.FromSeconds(10)));
        }

        /// <summary>The fault of an update the service refuses, read on a plain channel (a Mono duplex client reads none).</summary>
        private static CustomFault Refusal(ServiceOnStandIn service, Action<IAdminClientService> call)
        {
            var factory = AdminRefusals.Open(service);
            var admin = factory.CreateChannel();
            Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", Password, null));
            // Assert.Throws returns the exception, and Detail carries the service's CustomFault
            // with its condition and validation errors.
            var refusal = Assert.Throws<System.ServiceModel.FaultException<CustomFault>>(() => call(admin)).Detail;
            // Abort drops the factory and its channel at once, without the closing exchange that
            // Close would attempt.
            factory.Abort();
            return refusal;
        }

        /// <summary>
        /// Opens its own connection each time, so it sees every entry committed by the updates
        /// before it.
        /// </summary>
        private static List<WcfEventLog> Events(ServiceOnStandIn service)
        {
            using (var conn = service.OpenDatabase())
                return new WcfEventLogGetter(conn).GetAll();
        }

        [Fact]
        public void EmployeesGroupsAndLocations()
        {
            // The service is disposed at the end of the using block, whichever assertion fails.
            using (var service = StartService("EmployeeUpdates"))
            {
                int profileId;
                using (var conn = service.OpenDatabase())
                    profileId = new ProfileDb(conn).GetActiveIdByName("Administrator");

                // A location under the root: the tree and its closure table.
                var callbacks = new RecordingCallbacks();
                // ParentId 1 puts the new location directly under the root location that
                // StartService grants at.
                var location = new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.WorkLocation) { Name = "Hangar 2" }, ParentId = 1 };
                // The returned object is replaced below by the stored copy, whose Location.Id is
                // the database id.
                location = LogIn(service, callbacks).LocationUpdates(new List<WcfLocationUpdate> { location })[0];
                Assert.NotNull(callbacks.WaitFor(nameof(RecordingCallbacks.OnLocationUpdated), TimeSpan.FromSeconds(10)));
                using (var conn = service.OpenDatabase())
                {
                    var stored = new WcfLocationUpdateGetter(conn).GetAll().Single(l => l.Location.Name == "Hangar 2");
                    Assert.Equal(1, stored.ParentId);
                    // Id1 is the ancestor and Id2 the new location, so this checks the closure row
                    // between the root and "Hangar 2".
                    Assert.True(new LocationTreeDb(conn).DoesRelationExist(new WcfIdRelation { Id1 = 1, Id2 = stored.Location.Id }));
                    // The employee's profile below targets this stored id.
                    location = stored;
                }

                // A group, then an employee with badge, group, profile at the new location and password.
                var group = new WcfGroupUpdate { Group = new WcfGroup { Name = "Night crew", HomeLocationId = 1 }, Employees = new List<int>(), LocationProfiles = new List<WcfProfileRelation>() };
                // The group's id is read back by name rather than taken from this reply.
                group = LogIn(service).GroupUpdates(new List<WcfGroupUpdate> { group })[0];
                int groupId;
                using (var conn = service.OpenDatabase())
                    groupId = new WcfGroupUpdateGetter(conn).GetAll().Single(g => g.Group.Name == "Night crew").Group.Id;

                // PwHash is given the plain password, and the log-in as "cy" further down succeeds
                // with that same text.
                var employee = new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee { FirstName = "Cy", LastName = "Clerk", DisplayName = "Cy Clerk", UserName = "cy", Badge = "B-1001", HomeLocationId = 1 },
                    EmployeeAccess = new WcfEmployeeAccess { PwHash = "Clerk#123" },
                    Groups = new List<int> { groupId },
                    LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { ProfileID = profileId, TargetID = location.Location.Id } },
                    Certifications = new List<int>(),
                };
                callbacks = new RecordingCallbacks();
                // Only the callback and the stored rows are checked; the reply is not used.
                LogIn(service, callbacks).EmployeeUpdates(new List<WcfEmployeeUpdate> { employee });
                Assert.NotNull(callbacks.WaitFor(nameof(RecordingCallbacks.OnEmployeeUpdated), TimeSpan.FromSeconds(10)));
                using (var conn = service.OpenDatabase())
                {
                    var stored = new WcfEmployeeUpdateGetter(conn).GetAll().Single(e => e.Employee.UserName == "cy");
                    Assert.Equal("B-1001", stored.Employee.Badge);
                    // Groups must hold exactly the one group sent, in order.
                    Assert.Equal(new[] { groupId }, stored.Groups);
                    Assert.Contains(stored.LocationProfiles, p => p.ProfileID == profileId && p.TargetID == location.Location.Id);
                }
                // This is a fresh channel as the new employee, not LogIn, because LogIn logs in as
                // "ada".
                Assert.Equal(AuthenticationResult.Success, service.Connect<IAdminClientService>(new RecordingCallbacks()).AdminLogIn("cy", "Clerk#123", null));

                var events = Events(service);
                // These checks need only one matching entry each, so other entries from the same
                // updates do not matter.
                Assert.Contains(events, e => e.Action == LogActions.LocationAdded);
                // LocationDestID ties the parent entry to the root location given as ParentId.
                Assert.Contains(events, e => e.Action == LogActions.LocationParentAdded && e.LocationDestID == 1);
                Assert.Contains(events, e => e.Action == LogActions.GroupAdded && e.GroupID == groupId);
                Assert.Contains(events, e => e.Action == LogActions.EmployeeAdded);
                Assert.Contains(events, e => e.Action == LogActions.EmployeeAccessAdded);
                // The badge text itself is kept in the entry's Data.
                Assert.Contains(events, e => e.Action == LogActions.BadgeAdded && e.Data == "B-1001");

                // The default Administrator profile keeps its name.
                Assert.NotNull(Refusal(service, a => a.ProfileUpdate(new WcfProfile { Id = profileId, Name = "Boss", Permissions = new WcfPermission[0] })));
                // The refused rename left the stored profile unchanged.
                using (var conn = service.OpenDatabase())
                    Assert.Equal("Administrator", new WcfProfileGetter(conn).GetByPrimaryKey(profileId).Name);
            }
        }
        /// <summary>
        /// Every language gets the same text, so a check of en alone is enough; Localized is left
        /// at its default.
        /// </summary>
        private static WcfCustomText Text(string text) => new WcfCustomText { de = text, en = text, es = text, fr = text, it = text, ja = text, ko = text, pt = text, zh = text };

        [Fact]
        public void ReferenceData()
        {
            using (var service = StartService("ReferenceData"))
            {
                // Only the profile update waits for its callback; the others are checked through
                // the rows read back below.
                Update(service, a => a.ProfileUpdate(new WcfProfile { Name = "Crib attendant", Permissions = new WcfPermission[0] }), nameof(RecordingCallbacks.OnProfileUpdated));
                Update(service, a => a.UnitUpdate(new WcfUnit { CustomText = Text("Box") }));
                // An EndTime below StartTime is accepted; the read-back below shows both stored as
                // sent.
                Update(service, a => a.ShiftUpdate(new WcfShift { Name = "Night", StartTime = 1320, EndTime = 360, DayCode = 127 }));
                Update(service, a => a.CategoryUpdates(new List<WcfCategoryUpdate> { new WcfCategoryUpdate(0, "Wrenches", new List<int>()) }));
                Update(service, a => a.CertificationUpdate(new WcfCertification { CustomText = Text("Torque") }));
                Update(service, a => a.MaintenanceTypeUpdate(new WcfMaintenanceType { CustomText = Text("Calibration") }));
                Update(service, a => a.LocalFileServerUpdate(new WcfLocalFileServer { ServerPath = "/srv/files", Notes = "Shared drawings" }));
                Update(service, a => a.LocationGenericUpdate(new WcfLocationGeneric(0, "Bay 4", LocationGenericTypes.Join)));
                Update(service, a => a.WorkOrderWhiteListUpdate(new WcfWorkOrderWhiteListUpdate { WhiteList = new[] { "WO-1", "WO-2" } }));
                var field = new WcfUserDefinedField { TargetTable = UserDefinedFieldTargets.Tool, DataType = UserDefinedFieldDataTypes.Integer, NameText = Text("Serial") };
                Update(service, a => a.UserDefinedFieldUpdates(new List<WcfUserDefinedField> { field }));

                using (var conn = service.OpenDatabase())
                {
                    Assert.Contains(new WcfProfileGetter(conn).GetAll(), p => p.Name == "Crib attendant");
                    // Single requires exactly the one row added here, so this table starts empty
                    // in a new service database; the same holds for the unit, shift, category,
                    // certification, maintenance-type, file-server and user-defined-field checks.
                    Assert.Equal("Box", new WcfUnitGetter(conn).GetAll().Single().CustomText.en);
                    var shift = new WcfShiftGetter(conn).GetAll().Single();
                    Assert.Equal(("Night", 1320, 360), (shift.Name, shift.StartTime, shift.EndTime));
                    Assert.Equal("Wrenches", new WcfCategoryGetter(conn).GetAll().Single().Name);
                    Assert.Equal("Torque", new WcfCertificationGetter(conn).GetAll().Single().CustomText.en);
                    Assert.Equal("Calibration", new WcfMaintenanceTypeGetter(conn).GetAll().Single().CustomText.en);
                    Assert.Equal("/srv/files", new WcfLocalFileServerGetter(conn).GetAll().Single().ServerPath);
                    // Filtered by name, unlike the checks around it, so other location-generic
                    // rows may be present.
                    Assert.Equal(LocationGenericTypes.Join, new WcfLocationGenericGetter(conn).GetAll().Single(g => g.Name == "Bay 4").Types);
                    var stored = new WcfUserDefinedFieldGetter(conn).GetAll().Single();
                    Assert.Equal("Serial", stored.NameText.en);
                    // The new field's column in the tools' field table.
                    Assert.True(Database.DbModificationHelper.DbColumnExists(UserDefinedFieldTargets.Tool.GetTableName(), stored.GetUserDefinedColumnName(), conn));
                }
                // The actions are read into a set, so an action logged more than once counts once.
                var actions = Events(service).Select(e => e.Action).ToList();
                // Subset takes the superset first: each listed action must appear among the logged
                // ones. Actions not listed, such as those for the category and certification, are
                // not required.
                Assert.Subset(new HashSet<LogActions>(actions), new HashSet<LogActions>
                {
                    LogActions.ProfileAdded, LogActions.UnitAdded, LogActions.ShiftAdded, LogActions.MaintenanceTypeAdded,
                    LogActions.LocalFileServerAdded, LogActions.LocationGenericAdded, LogActions.WorkOrderWhiteListUpdated, LogActions.UserDefinedFieldAdded,
                });

                // A shift with a blank name: its validator refuses it, and nothing is stored.
                var refusal = Refusal(service, a => a.ShiftUpdate(new WcfShift { Name = " ", StartTime = 0, EndTime = 60, DayCode = 1 }));
                // ValidationFailure is the fault's condition, and the field-level reasons come in
                // ValidationErrors.
                Assert.Equal(ConditionCodes.ValidationFailure, refusal.Condition.Condition);
                Assert.Contains(refusal.ValidationErrors, e => e.Type == ValidationErrorTypes.Empty && e.Field == FieldTypes.Name);
                using (var conn = service.OpenDatabase())
                    Assert.Single(new WcfShiftGetter(conn).GetAll());
            }
        }
        [Fact]
        public void ToolAndConfigurationData()
        {
            using (var service = StartService("ToolConfig"))
            {
                // No callback is awaited; the profile is found by name just below.
                Update(service, a => a.ProfileUpdate(new WcfProfile { Name = "Crib attendant", Permissions = new WcfPermission[0] }));
                int cribProfile;
                using (var conn = service.OpenDatabase())
                    cribProfile = new ProfileDb(conn).GetActiveIdByName("Crib attendant");
                // The crib profile grants itself, and the row read back below must have it on both
                // sides.
                Update(service, a => a.ProfilesGrantingUpdate(new WcfProfilesGrantingUpdate { ProfileId = cribProfile, ProfilesGranted = new[] { new WcfProfileGranting { GrantingProfileId = cribProfile, TargetProfileId = cribProfile } } }), nameof(RecordingCallbacks.OnProfilesGrantingUpdated));
                Update(service, a => a.StatusTypeUpdate(new WcfStatusType { NameText = Text("Quarantine"), AbbrevText = Text("QT"), Background = "#FF0000", SupportedDevices = StatusTypeSupportedDevices.Toolbox }));
                Update(service, a => a.AuditTypeUpdate(new WcfAuditTypeUpdate { AuditType = new WcfAuditType(0, "Shift audit", AuditConfirmationTypes.None, AuditToolTypes.None, false, false, Text("Shift audit"), (string)null), Locations = new int[0], StatusTypes = new int[0], MaintenanceTypes = new int[0] }));
                Update(service, a => a.VerificationUpdate(new WcfVerificationUpdate { Verification = new WcfVerification { Name = "Torque check", Description = "Click test", CustomText = Text("Torque check") }, MasterToolIdsForIssue = new int[0], MasterToolIdsForReturn = new int[0] }));
                Update(service, a => a.CertificationUpdate(new WcfCertification { CustomText = Text("Torque") }));
                // Certification id 1 assumes the certification added just above was stored with
                // that id; the read-back of the master's certification links below depends on
                // this.
                Update(service, a => a.MasterToolsUpdate(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(new WcfMasterTool { PartNumber = "TW-100", Description = "Torque wrench" }, new int[0]) { Certifications = new[] { 1 }, MasterMaintenances = new WcfMasterMaintenance[0] } }), nameof(RecordingCallbacks.OnMasterToolsUpdated));
                Update(service, a => a.IssueRuleUpdate(new List<WcfIssueRule> { new WcfIssueRule(1, "One at a time", "{}") }));
                Update(service, a => a.ReportUpdate(new WcfReport(0, "Weekly", "Issued tools", ReportTypes.ToolActivity, null, "{}", false)));
                // A delete of a report that is not stored is refused, and stores nothing.
                Assert.NotNull(Refusal(service, a => a.ReportUpdate(new WcfReport(99, "Gone", "Deleted elsewhere", ReportTypes.ToolActivity, null, "{}", true))));

                using (var conn = service.OpenDatabase())
                {
                    Assert.Contains(new ProfilesGrantingDb(conn).GetProfilesGrantingList(), g => g.GrantingProfileId == cribProfile && g.TargetProfileId == cribProfile);
                    Assert.Contains(new WcfStatusTypeGetter(conn).GetAll(), t => t.NameText.en == "Quarantine" && t.Background == "#FF0000");
                    Assert.Contains(new WcfAuditTypeGetter(conn).GetAll(), t => t.Name == "Shift audit");
                    Assert.Equal("Torque check", new WcfVerificationGetter(conn).GetAll().Single().Name);
                    // Master tools are read with the mediator's UserDefinedFieldCache, the same
                    // one the service uses.
                    var masterTool = new WcfMasterToolGetter(conn, service.Mediator.UserDefinedFieldCache).GetAll().Single();
                    Assert.Equal("TW-100", masterTool.PartNumber);
                    // Each link row has the master tool as Id1 and the certification as Id2, so
                    // Id2 must be the single certification sent.
                    Assert.Equal(new[] { 1 }, new MasterTools_CertificationsGetter(conn).FilterByMasterToolId(masterTool.Id).Select(r => r.Id2));
                    Assert.Equal("One at a time", new WcfIssueRuleGetter(conn).GetAll().Single().Name);
                    Assert.Equal("Weekly", new WcfReportGetter(conn).GetAll().Single().Name);
                }
                var actions = new HashSet<LogActions>(Events(service).Select(e => e.Action));
                Assert.Subset(actions, new HashSet<LogActions>
                {
                    LogActions.ProfileGrantingEnabled, LogActions.MasterToolAdded, LogActions.MasterToolCertificationAdded,
                    LogActions.VerificationAdded, LogActions.IssueRuleAdded,
                });

                // An API token for an employee is licensed: without a licence the service refuses it.
                Assert.Contains(Refusal(service, a => a.EmployeeTokenUpdate(new WcfEmployeeToken(1, 0, 0, DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds()))).ValidationErrors, e => e.Type == ValidationErrorTypes.TooManyApiUsers);
            }
        }
        [Fact]
        public void NotificationsReportsAndConfiguration()
        {
            using (var service = StartService("NotifyReports"))
            {
                Update(service, a => a.TemplateUpdate(new WcfTemplateUpdate { Name = "Crib template", Generics = new WcfTemplateGenericJunction[0] }), nameof(RecordingCallbacks.OnLocationTemplateUpdated));
                Update(service, a => a.NotificationUpdate(new WcfNotificationUpdate { SourceLocationId = 1, DestEmployeeId = 1, EmailAlerts = true, TextEvents = new ToolStatuses[0], EmailEvents = new ToolStatuses[0] }));
                // The stored parameters are read and sent back whole with only DeviceBanner
                // changed, so the other settings keep their values.
                WcfServiceParameters parameters;
                using (var conn = service.OpenDatabase())
                    parameters = new ServiceParametersDb(conn).GetServiceParameters();
                parameters.DeviceBanner = "Return all tools";
                // This change is what the DeviceBannerEnabled entry checked below is expected to
                // record.
                Update(service, a => a.ParametersUpdate(parameters, null, null), nameof(RecordingCallbacks.OnServiceParametersUpdated));
                Update(service, a => a.AutomationUpdate(new List<WcfAutomation> { new WcfAutomation("Assign on rule", LogActions.IssueRuleAdded, new AutomationConditional(AutomationConditionalType.CategoryIds, new List<int>()), new AutomationAction(AutomationActionType.AssignEmployee, 1)) }));
                Update(service, a => a.CustomizationUpdate(new WcfCustomizationUpdate { Customization = new WcfCustomization(0, "Station A", CustomizationTypes.Station, null, "{}") }));
                // The report is added before the scheduled report, whose ReportCustomId 1 assumes
                // this report gets id 1.
                Update(service, a => a.ReportUpdate(new WcfReport(0, "Weekly", "Issued tools", ReportTypes.ToolActivity, null, "{}", false)));
                Update(service, a => a.ScheduledReportUpdate(new WcfScheduledReport { Description = "Monday", ReportCustomId = 1, LocationId = 1, DestEmployeeId = 1, DayOfWeek = 1, TimeOfDayMinutes = 480, TimeZoneId = "UTC", DateTimeFormat = "yyyy-MM-dd" }));
                Update(service, a => a.TrackingBagUpdate("BAG-7", false, null));
                Update(service, a => a.MasterToolsUpdate(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(new WcfMasterTool { PartNumber = "TW-100", Description = "Torque wrench" }, new int[0]) { Certifications = new int[0], MasterMaintenances = new WcfMasterMaintenance[0] } }));
                Update(service, a => a.DefaultToolsUpdate(new List<WcfDefaultTool> { new WcfDefaultTool(0, "TW-100-D", "Default wrench", 1, IssueBehavior.Fixed) }), nameof(RecordingCallbacks.OnDefaultToolsUpdated));
                Update(service, a => a.PersonalToolUpdate(new List<WcfPersonalTool> { new WcfPersonalTool { OwnerId = 1, PartNumber = "PT-1", Description = "Own meter" } }, false, null));

                WcfScheduledReport scheduledReport;
                using (var conn = service.OpenDatabase())
                {
                    Assert.Equal("Crib template", new LocationTemplateDb(conn, true).GetListOfAllTemplatesOnly().Single().Name);
                    Assert.Contains(new NotificationsDb(conn, true).GetForEmployee(1), n => n.SourceLocationId == 1 && n.EmailAlerts);
                    Assert.Equal("Return all tools", new ServiceParametersDb(conn).GetServiceParameters().DeviceBanner);
                    Assert.Equal("Assign on rule", new WcfAutomationGetter(conn).GetAll().Single().Name);
                    Assert.Equal("Station A", new WcfCustomizationGetter(conn).GetAll().Single().Name);
                    // Kept outside the connection, because its Id is compared with the audit entry
                    // further down.
                    scheduledReport = new WcfScheduledReportGetter(conn).GetAll().Single();
                    Assert.Equal("Monday", scheduledReport.Description);
                    Assert.NotNull(new WcfTrackingBagGetter(conn).GetByTag("BAG-7"));
                    Assert.Equal("TW-100-D", new WcfDefaultToolGetter(conn).GetAll().Single().PartNumber);
                    Assert.Equal("PT-1", new WcfPersonalToolGetter(conn).GetAll().Single(t => t.OwnerId == 1).PartNumber);
                }
                var actions = new HashSet<LogActions>(Events(service).Select(e => e.Action));
                // Subset again: the listed actions must all have been logged; others may be
                // present too.
                Assert.Subset(actions, new HashSet<LogActions>
                {
                    LogActions.LocationTemplateAdded, LogActions.NotificationEmailAdded, LogActions.DeviceBannerEnabled,
                    LogActions.CustomReportAdded, LogActions.ScheduledReportAdded, LogActions.TrackingBagAddedByUser,
                });
                // The scheduled report's audit entry is linked to it.
                var reportAdded = Events(service).Single(e => e.Action == LogActions.ScheduledReportAdded);
                Assert.Equal((EventLogDataTypes.ScheduledReports, scheduledReport.Id), (reportAdded.DataType, reportAdded.DataIDIs));
            }
        }

        [Fact]
        public void TheLastEmployeeWhoCanEditProfilesIsNotDeactivated()
        {
            // No admin channel is opened: the updater is called directly on the database, so
            // nothing is stored and nothing is logged.
            using (var service = StartService("LastProfileEditor"))
            using (var conn = service.OpenDatabase())
            {
                var ada = new WcfEmployeeUpdateGetter(conn).GetAll().Single(e => e.Employee.UserName == "ada").Employee;
                // "ada" is the employee StartService made, the holder of the Administrator
                // profile.
                ada.Deactivated = true;
                // Validated for another employee (-1), so the rule against deactivating oneself stays out of it.
                var errors = new Database.UpdateManagers.EmployeeUpdater(new WcfEmployeeUpdate { Employee = ada }, true)
                    .Validate(new Database.ChangeLogging.LogInfo(conn, -1, DateTime.UtcNow));
                // The error must name ada by ItemId, not merely occur.
                Assert.Contains(errors, e => e.Type == ValidationErrorTypes.ProhibitedValueDetected && e.ItemId == ada.Id);
            }
        }

        [Fact]
        public void ToolsAreScrappedAtTheCompanyButNotInADevice()
        {
            using (var service = StartService("ToolScrap"))
            {
                // A tool at the company and one whose location is a device's.
                WcfTool loose, held;
                // The tools, the cabinet location and the device are added straight to the
                // database, so no scrap-related callbacks or update entries come from this setup.
                using (var conn = service.OpenDatabase())
                {
                    var cabinet = new WcfLocation(LocationTypes.KeylessEntry) { Name = "Cabinet 1" };
                    new LocationDb(conn, true).Add(cabinet);
                    var master = new WcfMasterTool { PartNumber = "TW-100", Description = "Torque wrench" };
                    new MasterToolDb(conn, true, service.Mediator.UserDefinedFieldCache).Add(master);
                    loose = new WcfTool(master.Id, 0, 1, 1, null, 0);
                    held = new WcfTool(master.Id, 0, cabinet.Id, cabinet.Id, null, 0);
                    new ToolsDb(conn, true).Add(loose);
                    new ToolsDb(conn, true).Add(held);
                    // The device whose InventoryLocationId is the cabinet makes the cabinet a
                    // device's location, which holds the second tool.
                    new DeviceDb(conn).Add(new WcfDevice { SerialNumber = "Z9AAV001", InventoryLocationId = cabinet.Id, ToolId = held.ID });
                }

                // The whole mixed list is refused with one Conflict error. The check further down
                // that the held tool stays active shows this call changed nothing.
                Assert.Equal(ValidationErrorTypes.Conflict, Assert.Single(Refusal(service, a => a.ToolScrapAtOrgLoc(new List<int> { loose.ID, held.ID })).ValidationErrors).Type);
                // held.ID + 1 is past the last tool added, so it names no stored tool, and this
                // gives a single Update error.
                Assert.Equal(ValidationErrorTypes.Update, Assert.Single(Refusal(service, a => a.ToolScrapAtOrgLoc(new List<int> { held.ID + 1 })).ValidationErrors).Type);
                List<WcfToolUpdate> scrapped = null;
                // The reply is caught in a variable from inside the lambda, because Update returns
                // nothing.
                Update(service, a => scrapped = a.ToolScrapAtOrgLoc(new List<int> { loose.ID }), nameof(RecordingCallbacks.OnToolUpdated));
                // Only the loose tool comes back, and it is deactivated.
                Assert.True(Assert.Single(scrapped).Tool.Deactivated);
                // A tool already scrapped is passed over.
                Update(service, a => scrapped = a.ToolScrapAtOrgLoc(new List<int> { loose.ID }));
                Assert.Empty(scrapped);

                using (var conn = service.OpenDatabase())
                {
                    var getter = new WcfToolGetter(conn);
                    Assert.True(getter.GetByPrimaryKey(loose.ID).Deactivated);
                    // Neither refused call deactivated the tool held in the device.
                    Assert.False(getter.GetByPrimaryKey(held.ID).Deactivated);
                }
                // Single shows that the second scrap of the same tool wrote no further
                // ToolDeactivated entry.
                Assert.Single(Events(service), e => e.Action == LogActions.ToolDeactivated && e.ToolId == loose.ID);
            }
        }
    }
}
