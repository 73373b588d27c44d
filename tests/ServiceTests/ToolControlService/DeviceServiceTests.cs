using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;
using Database.Getters;
using Database.Update;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// A device's channel over NetTcp against SystemService on the SQL Server stand-in: the calls 007's device code
    /// makes (DeviceServiceConnectionManager, the join, the GUI updaters and syncers), with the same data.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class DeviceServiceTests : IDisposable
    {
        /// <summary>
        /// The device's operations on a request channel: Mono's duplex client drops the service's faults (it takes
        /// only replies whose action it knows), so the refusals are read on this one.
        /// </summary>
        [ServiceContract(Name = nameof(IDeviceService))]
        public interface IDeviceRequests
        {
            /// <summary>
            /// The declared CustomFault contract lets this request channel turn the service's fault
            /// into a typed FaultException carrying the condition, which the refusal checks below
            /// compare against ConditionCodes.
            /// </summary>
            [OperationContract, FaultContract(typeof(CustomFault))]
            WcfServiceInfo GetServiceInfo();

            [OperationContract, FaultContract(typeof(CustomFault))]
            WcfBasicConnectionInfo TokenConnect(string token, string serialNumber, string softwareVersion);

            [OperationContract, FaultContract(typeof(CustomFault))]
            string JwtTokenRequest(string serialNumber, int credentialType, string credential1, string credential2);

            [OperationContract, FaultContract(typeof(CustomFault))]
            bool JwtTokenAuthenticate(string token);

            [OperationContract, FaultContract(typeof(CustomFault))]
            WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string versionNumber, int credentialType, string credential1, string credential2);

            [OperationContract, FaultContract(typeof(CustomFault))]
            void JoinServiceMerge(bool deactivateTools);

            [OperationContract, FaultContract(typeof(CustomFault))]
            void ReportEventLog(List<WcfEventLog> eventLogs);

            [OperationContract, FaultContract(typeof(CustomFault))]
            List<WcfPocketSyncData> SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerInfo, int responsibleEmployeeId);
        }

        /// <summary>
        /// The device's duplex channel with the replies to the callbacks it answers: Mono's duplex client runs a callback
        /// and sends no reply, and the service's callback then takes the client's next message as its reply. These
        /// one-way messages are those replies (action and body of the callback's response).
        /// </summary>
        [ServiceContract(Name = nameof(IDeviceService), CallbackContract = typeof(IDeviceServiceCallback))]
        public interface IDeviceReplying : IDeviceService
        {
            /// <summary>
            /// IsOneWay means the client waits for nothing after sending what is itself a reply.
            /// The explicit Action replaces the default built from this contract's name, so the
            /// message carries the action of the callback's response.
            /// </summary>
            [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IAdminClientServiceCallback/OnLocationUpdatedResponse")]
            void OnLocationUpdatedResponse();

            /// <summary>
            /// The same kind of one-way reply, here to OnToolResponsibilityUpdateComplete, sent
            /// once the test has read that callback.
            /// </summary>
            [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IAdminClientServiceCallback/OnToolResponsibilityUpdateCompleteResponse")]
            void OnToolResponsibilityUpdateCompleteResponse();
        }

        // The test's thread is the next test's: the ambient transaction Mono's WCF left on it goes with this test.
        public void Dispose() => System.Transactions.Transaction.Current = null;

        /// <summary>
        /// The version every device and admin connection here reports; the tests check that Connect
        /// and TokenConnect hand it back.
        /// </summary>
        private const string Version = "9.18.1.0403";
        /// <summary>
        /// The one serial AdminWithDevice registers; tests that need an unknown device use a
        /// different serial.
        /// </summary>
        private const string SerialNumber = "ZEAAW001";

        /// <summary>
        /// A request-only channel with no callback contract, used both for reading refusals and, in
        /// DeviceCallsNeedAConnectedDeviceAndValidData, for a full token log-in.
        /// </summary>
        private static IDeviceRequests Requests(ServiceOnStandIn service)
        {
            var channel = new ChannelFactory<IDeviceRequests>(ServiceOnStandIn.Binding(), service.Address).CreateChannel();
            // Cleared after the channel is made, as Dispose does, so an ambient transaction left
            // on the test thread does not enclose the calls and database reads that follow.
            System.Transactions.Transaction.Current = null;
            return channel;
        }

        /// <summary>
        /// An admin logged in over NetTcp, with the Administrator profile on a site it adds under the root
        /// (LocationUpdates), and the device's location, tool and Devices row under that site as JoinServiceStart
        /// makes them past its licence check.
        /// </summary>
        private static IDeviceService AdminWithDevice(ServiceOnStandIn service, RecordingCallbacks callbacks, out WcfLocation site, bool pendDeviceUpdate = false)
        {
            // The employee's Id is needed below both for the profile relation and as the acting
            // employee of the device updater.
            var employee = service.AddEmployee("ada", "Secret#1");
            // The admin works on an IDeviceService channel, which also carries AdminConnect,
            // AdminLogIn and LocationUpdates.
            var admin = service.Connect<IDeviceService>(callbacks);
            admin.AdminConnect("test-admin", Version);
            Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
            // Single asserts the service returns exactly one update for the one sent, and its
            // Location becomes the site whose Id is the device's parent.
            site = admin.LocationUpdates(new List<WcfLocationUpdate>
            {
                new WcfLocationUpdate
                {
                    // ParentId 1 puts the site under the root, and the profile relation gives ada
                    // profile 1 on it.
                    Location = new WcfLocation(LocationTypes.OrgLocation) { Name = "Hangar 1" }, ParentId = 1,
                    EmployeeProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { ProfileID = 1, TargetID = employee.Id } },
                },
            }).Single().Location;
            // Only serial and version are given; the updater is relied on to create the device's
            // location, tool and Devices row (the tests read InventoryLocationId and ToolId back
            // from the row).
            var device = new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = SerialNumber, SoftwareVersion = Version }, ParentLocationId = site.Id };
            // Run straight on the mediator with ada as the acting employee, so no licence is
            // needed. pendDeviceUpdate is passed through, and every test here leaves it false.
            service.Mediator.ExecuteUpdater(new DeviceServiceUpdater(device, service.Mediator.UserDefinedFieldCache, pendDeviceUpdate), employee.Id);
            return admin;
        }

        /// <summary>The device's connection as DeviceServiceConnectionManager makes it when its token is new or expired.</summary>
        private static IDeviceService ConnectDevice(ServiceOnStandIn service, RecordingCallbacks callbacks)
        {
            // Each call opens a new duplex channel, so every connected device gets its own
            // callback recorder.
            var device = service.Connect<IDeviceService>(callbacks);
            Assert.Equal(Version, device.Connect(SerialNumber, Version).SoftwareVersion);
            // Credential type -1 with null credentials asks for a token on the serial alone. A
            // second request for a serial that already has a token is refused with
            // TokenAlreadyExists (shown below), so a test connects the device this way once.
            var token = device.JwtTokenRequest(SerialNumber, -1, null, null);
            Assert.True(device.JwtTokenAuthenticate(token));
            // TokenConnect is what marks this channel as the device's. Without it, device calls
            // such as GetServiceInfo or ReportEventLog are refused with ValidationRequired.
            device.TokenConnect(token, SerialNumber, Version);
            return device;
        }

        /// <summary>Whether the device's tool holds the Offline status, waited for up to 30 s to become expected.</summary>
        private static bool Offline(ServiceOnStandIn service, int toolId, bool expected)
        {
            // The 30 s limit is measured from here over all polls, not per poll.
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Each poll opens a new connection, so it reads what the service has committed by
                // then.
                using (var conn = service.OpenDatabase())
                {
                    // Online means no Offline status row for the tool. With expected false and no
                    // row, the first read returns false. With expected true, polling goes on every
                    // 200 ms until the row appears or 30 s pass, and the value found last is
                    // returned either way.
                    var offline = new WcfToolStatusGetter(conn).GetByToolIdAndStatusId(toolId, StatusId.Offline) != null;
                    if (offline == expected || waited.Elapsed > TimeSpan.FromSeconds(30))
                        return offline;
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Checks that the tool has no Offline status while the device's channel is connected and
        /// gets one after the channel is aborted and the service next tries to reach it.
        /// </summary>
        [Fact]
        public void ADeviceIsOnlineWhileItsChannelIsOpenAndOfflineAfterItEnds()
        {
            using (var service = new ServiceOnStandIn("DeviceOnline"))
            {
                AdminWithDevice(service, new RecordingCallbacks(), out _);
                // Read once for the tool and location ids the device updater assigned.
                WcfDevice row;
                using (var conn = service.OpenDatabase())
                    row = new WcfDeviceGetter(conn).GetByPrimaryKey(SerialNumber);

                var device = ConnectDevice(service, new RecordingCallbacks());
                // Asserts the tool is online, meaning no Offline row, right after the token
                // connection.
                Assert.False(Offline(service, row.ToolId.Value, false));
                // The device's end of the channel goes away. Mono's server sees it when it next sends the device a command,
                // which fails and closes the channel.
                ((ICommunicationObject)device).Abort();
                // A second admin channel, because the callback channel given to AdminWithDevice is
                // not kept.
                var admin = service.Connect<IDeviceService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                // A file-transfer command to the device's location makes the service call the dead
                // device channel. It runs unawaited because its answer would wait on that call.
                System.Threading.Tasks.Task.Run(() => admin.DeviceFileTransferRequest(new WcfFileTransferRequest { Type = FileTypes.DeviceLog, TypeIndex = 1 }, row.InventoryLocationId));
                // Offline polls for up to 30 s, since the status is written only after the failed
                // send.
                Assert.True(Offline(service, row.ToolId.Value, true));
            }
        }

        /// <summary>
        /// Checks the token flow for a registered device, the state it leaves in the Devices row,
        /// and the refusals for other channels and an unknown serial.
        /// </summary>
        [Fact]
        public void KnownDeviceConnectsWithItsTokenAndAnUnknownOneIsRefused()
        {
            using (var service = new ServiceOnStandIn("DeviceConnect"))
            {
                AdminWithDevice(service, new RecordingCallbacks(), out _);

                var device = service.Connect<IDeviceService>(new RecordingCallbacks());
                var info = device.Connect(SerialNumber, Version);
                Assert.Equal(Version, info.SoftwareVersion);
                // Connect gives the streaming port from the service's preferences before any token
                // exists.
                Assert.Equal(service.Preferences.ServiceStreamingPort, info.StreamingPort);
                var token = device.JwtTokenRequest(SerialNumber, -1, null, null);
                // A token that was not issued fails authentication without a fault; only the
                // issued one passes.
                Assert.False(device.JwtTokenAuthenticate("another token"));
                Assert.True(device.JwtTokenAuthenticate(token));
                Assert.Equal(Version, device.TokenConnect(token, SerialNumber, Version).SoftwareVersion);
                // GetServiceInfo answers once this channel has made its token connection and
                // reports the service port.
                Assert.Equal(service.Preferences.ServicePort, device.GetServiceInfo().Port);
                using (var conn = service.OpenDatabase())
                {
                    var row = new WcfDeviceGetter(conn).GetByPrimaryKey(SerialNumber);
                    // LastConnect being set shows the token connection wrote to the row; the
                    // version and tool id also stay in place.
                    Assert.NotNull(row.LastConnect);
                    Assert.Equal(Version, row.SoftwareVersion);
                    Assert.NotNull(row.ToolId);
                }

                // The stored token lets the device in again; a token request without credentials is then refused.
                var again = Requests(service);
                // A new channel has made no token connection yet, so the same call that worked
                // above is refused there.
                Assert.Equal(ConditionCodes.ValidationRequired, AdminReadTests.Refusal(() => again.GetServiceInfo()));
                // The valid token under another serial is refused, so the token only works with
                // the serial it was issued for.
                Assert.Equal(ConditionCodes.InvalidToken, AdminReadTests.Refusal(() => again.TokenConnect(token, "ZEAAW002", Version)));
                // Asking again for the same serial is refused while its token exists.
                Assert.Equal(ConditionCodes.TokenAlreadyExists, AdminReadTests.Refusal(() => again.JwtTokenRequest(SerialNumber, -1, null, null)));
                // A new duplex channel gets in with the stored token alone, without Connect or a
                // new token request.
                var reconnected = service.Connect<IDeviceService>(new RecordingCallbacks());
                // The reconnect returns the same version, and GetServiceInfo on the new channel
                // then works as on the first.
                Assert.Equal(Version, reconnected.TokenConnect(token, SerialNumber, Version).SoftwareVersion);
                Assert.Equal(service.Preferences.ServicePort, reconnected.GetServiceInfo().Port);

                // A device the service does not know gets the version, then no token and no connection.
                var unknown = Requests(service);
                // Connect answers with the version even for a serial the service does not have;
                // the already-open device channel is used for this.
                Assert.Equal(Version, device.Connect("ZEAAW002", Version).SoftwareVersion);
                // Without a Devices row there is no token to issue, and with no token there is
                // neither a connection nor service info.
                Assert.Equal(ConditionCodes.DeviceNotFound, AdminReadTests.Refusal(() => unknown.JwtTokenRequest("ZEAAW002", -1, null, null)));
                Assert.Equal(ConditionCodes.InvalidToken, AdminReadTests.Refusal(() => unknown.TokenConnect("not a token", "ZEAAW002", Version)));
                Assert.Equal(ConditionCodes.ValidationRequired, AdminReadTests.Refusal(() => unknown.GetServiceInfo()));
            }
        }

        /// <summary>
        /// Checks the join's refusals in order: bad credentials first, then the missing licence for
        /// both a new and an already-registered serial, then a merge with no join started.
        /// </summary>
        [Fact]
        public void JoinIsRefusedWithoutAValidLicenceAndAddsNoDevice()
        {
            using (var service = new ServiceOnStandIn("DeviceJoin"))
            {
                AdminWithDevice(service, new RecordingCallbacks(), out _);
                var joining = Requests(service);
                int credentials = (int)AuthenticationCredentialTypes.UserNamePassword;

                // The wrong password is refused as InvalidParameters before any licence check.
                Assert.Equal(ConditionCodes.InvalidParameters, AdminReadTests.Refusal(() => joining.JoinServiceStart("ZEAAW002", Version, credentials, "ada", "wrong")));
                // With good credentials the join gets as far as the licence and stops there.
                Assert.Equal(ConditionCodes.LicenseNotFound, AdminReadTests.Refusal(() => joining.JoinServiceStart("ZEAAW002", Version, credentials, "ada", "Secret#1")));
                Assert.Equal(ConditionCodes.LicenseNotFound, AdminReadTests.Refusal(() => joining.JoinServiceStart(SerialNumber, Version, credentials, "ada", "Secret#1")));
                // JoinServiceMerge without a started join on this channel is refused as
                // ValidationRequired.
                Assert.Equal(ConditionCodes.ValidationRequired, AdminReadTests.Refusal(() => joining.JoinServiceMerge(false)));
                using (var conn = service.OpenDatabase())
                {
                    // None of the refused joins left a Devices row.
                    Assert.Null(new WcfDeviceGetter(conn).GetByPrimaryKey("ZEAAW002"));
                }
            }
        }

        /// <summary>The first value the query gives, its values passed as @p0, @p1, ...</summary>
        private static object Scalar(ServiceOnStandIn service, string sql, params object[] values)
        {
            // Uses its own connection, so it sees only what the service has committed.
            using (var conn = service.OpenDatabase())
            using (var command = conn.CreateCommand())
            {
                // Parameters are made with the provider's CreateParameter, so no provider-specific
                // type is named here.
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    // Values are named by position: values[0] is @p0, values[1] is @p1.
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                // ExecuteScalar gives null when the query returns no row, which
                // DeviceCallsNeedAConnectedDeviceAndValidData asserts. Callers convert integers
                // with Convert.ToInt64 because the provider's integer type can differ.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Checks that each device report, update and sync reaches its table or file, all over one
        /// token-connected channel.
        /// </summary>
        [Fact]
        public void DeviceReportsAndSyncsReachTheServiceDatabase()
        {
            using (var service = new ServiceOnStandIn("DeviceSync"))
            {
                // Before the calls that follow, the device is first registered and then connected
                // with its token.
                AdminWithDevice(service, new RecordingCallbacks(), out _);
                var device = ConnectDevice(service, new RecordingCallbacks());
                WcfDevice row;
                using (var conn = service.OpenDatabase())
                {
                    row = new WcfDeviceGetter(conn).GetByPrimaryKey(SerialNumber);
                }
                // The location and tool the device updater created, which the reports below point
                // at.
                int location = row.InventoryLocationId, tool = row.ToolId.Value;
                // A second logged-in admin channel whose recorder catches the event log the
                // service passes on.
                var watcherCallbacks = new RecordingCallbacks();
                var watcher = service.Connect<IDeviceService>(watcherCallbacks);
                // Logged in so this channel is sent OnEventLogsUpdated.
                Assert.Equal(AuthenticationResult.Success, watcher.AdminLogIn("ada", "Secret#1", null));

                device.ReportEventLog(new List<WcfEventLog> { new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.AttachmentAdded, ToolId = tool, LocationSourceID = location, EmployeeId = 1, WorkOrder = "WO-7" } });
                // The row is already there when ReportEventLog returns.
                Assert.Equal("WO-7", Scalar(service, "SELECT WorkOrder FROM EventLog WHERE ToolID = @p0", tool));
                var sent = watcherCallbacks.WaitFor("OnEventLogsUpdated", TimeSpan.FromSeconds(30));
                // Exactly one event log is passed on, the one just reported.
                Assert.Equal("WO-7", Assert.IsType<WcfEventLog>(Assert.Single(sent)).WorkOrder);

                // SessionID 5 is then found under the device's location in Sessions.
                device.ReportSession(new WcfSession { LocationID = location, SessionID = 5, SerialNumber = SerialNumber, EndTimeString = "2026-12-14T06:00:00Z" });
                Assert.Equal(5L, Convert.ToInt64(Scalar(service, "SELECT SessionID FROM Sessions WHERE LocationID = @p0", location)));
                // The battery's charge level of 80 is stored under its location.
                device.ReportBatteryStatus(new List<WcfBattery> { new WcfBattery { SerialNumber = "202401150000001", Slot = 1, LocationId = location, ChargeLevel = 80, ChargeCapacity = 100, ManufacturingDate = new DateTime(2024, 1, 15), LastUpdatedTime = DateTime.UtcNow } });
                Assert.Equal(80L, Convert.ToInt64(Scalar(service, "SELECT ChargeLevel FROM Batteries WHERE LocationId = @p0", location)));
                // The device's own update writes the OsVersion column of its row.
                device.DeviceUpdate(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = SerialNumber, SoftwareVersion = Version, InventoryLocationId = location, ToolId = tool, OsVersion = "Debian 13" } });
                Assert.Equal("Debian 13", Scalar(service, "SELECT OsVersion FROM Devices WHERE SerialNumber = @p0", SerialNumber));
                device.BackupDeviceParameters(new List<WcfParameter> { new WcfParameter("DEVICE_VOLUME", valueLong: 7) });
                device.UpdateDrawerData(new WcfDrawerData { DrawerNumber = 1, ValidCameraTraining = true, CameraTrainingDateTime = DateTime.UtcNow });
                // The program-data folder is found as the licence file's folder. Parameters and
                // drawer data are checked there as JSON files under the device's serial, with the
                // drawer file named by its drawer number.
                var programData = Path.GetDirectoryName(new FileTypesLocator(FileTypes.License, false).FullPath);
                Assert.True(File.Exists(Path.Combine(programData, "DEVICE_PARAMETERS", SerialNumber, "DEVICE_PARAMETERS.json")));
                Assert.True(File.Exists(Path.Combine(programData, "DEVICE_DRAWER_CONTENTS", SerialNumber, "1.json")));

                // GetToolUpdate returns the device's own tool.
                Assert.Equal(tool, device.GetToolUpdate(tool).Tool.ID);
                Assert.Empty(device.SyncDevicePartNumbers(new List<WcfNewToolMasterInfo>()));
                // An empty sub-location sync returns the location it was asked about.
                Assert.Equal(location, device.SyncSubLocations(new WcfDeviceSubLocationSyncInfo { LocationId = location, SubLocations = new List<WcfDeviceLocationSyncInfo>() }).LocationId);
                var pocketInfo = new WcfPocketSyncData { LocalPocketID = 11, LocalRoiID = 12, Roi = new WcfRoi { X = 1, Y = 2, Width = 30, Height = 40 }, Pocket = new WcfPocket { LocationID = location, Drawer = 1, MasterToolID = 1 } };
                // One pocket sent in gives one back, carrying the pocket ID the service stored.
                var pocket = Assert.Single(device.SyncDeviceDrawer(new WcfDeviceDrawerSyncInfo { DeviceLocationID = location, Drawer = 1, PocketInfo = new List<WcfPocketSyncData> { pocketInfo }, PalletInfo = new List<WcfPallet>() }, 1));
                // The join through ROIID shows the pocket's ROI was stored with its width of 30.
                Assert.Equal(30L, Convert.ToInt64(Scalar(service, "SELECT r.Width FROM Pockets p INNER JOIN Rois r ON r.ID = p.ROIID WHERE p.ID = @p0", pocket.Pocket.ID)));
                pocket.Pocket.Tolerance = 5;
                // The returned pocket is sent back with a new tolerance of 5.
                device.UpdatePocket(pocket.Pocket);
                Assert.Equal(5L, Convert.ToInt64(Scalar(service, "SELECT Tolerance FROM Pockets WHERE ID = @p0", pocket.Pocket.ID)));
                pocket.Roi.Width = 33;
                // The ROI change goes back inside a drawer sync info and updates the Rois row the
                // pocket points at.
                device.UpdateDrawerRois(new WcfDeviceDrawerSyncInfo { DeviceLocationID = location, Drawer = 1, PocketInfo = new List<WcfPocketSyncData> { pocket } });
                Assert.Equal(33L, Convert.ToInt64(Scalar(service, "SELECT Width FROM Rois WHERE ID = @p0", pocket.Pocket.ROIID)));
                // These calls take or give empty lists; the test checks only that they answer, and
                // with empty results where it asserts.
                device.UpdatePocketSignatures(new List<WcfPocketSignature>());
                Assert.Empty(device.UpdateCompartment(new List<WcfCompartmentUpdate>()));
                Assert.Empty(device.GetEmployeeIssuedInfo(1));
                Assert.Empty(device.GetEmployeeAvailableAssignedToolInfo(1));
                // A file transfer reported complete, with no assertion on its effect.
                device.FileTransferComplete(new WcfFileTransferRequest { Type = FileTypes.DeviceLog, FileName = "log.zip" });
                // Last on this channel: the new default tool is sent on to the devices.
                Assert.Equal("Torque wrench", device.AddDefaultTool(new WcfDefaultTool(0, "PN-1", "Torque wrench", 1, IssueBehavior.Durable)).Description);
                // The default tool is also stored and can be found by its part number.
                Assert.Equal("Torque wrench", Scalar(service, "SELECT Description FROM DefaultTools WHERE PartNumber = @p0", "PN-1"));
            }
        }

        /// <summary>
        /// Checks that a report without a token connection is refused and stores nothing, and that
        /// a drawer sync with no pockets is refused as invalid data.
        /// </summary>
        [Fact]
        public void DeviceCallsNeedAConnectedDeviceAndValidData()
        {
            using (var service = new ServiceOnStandIn("DeviceRefusals"))
            {
                AdminWithDevice(service, new RecordingCallbacks(), out _);
                // A request channel that has not made a token connection yet.
                var device = Requests(service);
                var log = new List<WcfEventLog> { new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.AttachmentAdded, WorkOrder = "WO-8" } };
                // Refused before the token connection, so WO-8 never reaches EventLog.
                Assert.Equal(ConditionCodes.ValidationRequired, AdminReadTests.Refusal(() => device.ReportEventLog(log)));

                // The token flow also runs on the request channel, which makes the later refusal a
                // data check rather than a connection check.
                var token = device.JwtTokenRequest(SerialNumber, -1, null, null);
                Assert.True(device.JwtTokenAuthenticate(token));
                device.TokenConnect(token, SerialNumber, Version);
                // An empty PocketInfo with no PalletInfo is refused as InvalidData.
                Assert.Equal(ConditionCodes.InvalidData, AdminReadTests.Refusal(() => device.SyncDeviceDrawer(new WcfDeviceDrawerSyncInfo { DeviceLocationID = 1, Drawer = 1, PocketInfo = new List<WcfPocketSyncData>() }, 1)));
                // Scalar gives null: no row with WO-8 was written.
                Assert.Null(Scalar(service, "SELECT WorkOrder FROM EventLog WHERE WorkOrder = @p0", "WO-8"));
            }
        }

        /// <summary>
        /// All queued updates, read on a new connection at each call so each poll sees the
        /// service's latest commit.
        /// </summary>
        private static List<WcfPendingUpdate> PendingUpdates(ServiceOnStandIn service)
        {
            using (var conn = service.OpenDatabase())
            {
                return new PendingUpdateDb(conn).GetListOfAll();
            }
        }

        /// <summary>
        /// Checks that a change to the device's location made while it is away is queued, handed to
        /// it on connection and cleared once it replies, and then checks its tool update and a
        /// responsibility callback.
        /// </summary>
        [Fact]
        public void AdminUpdateOfADeviceIsQueuedHandedToTheDeviceAndCleared()
        {
            using (var service = new ServiceOnStandIn("DevicePending"))
            {
                AdminWithDevice(service, new RecordingCallbacks(), out _);
                WcfDevice row;
                WcfLocation cabinet;
                using (var conn = service.OpenDatabase())
                {
                    row = new WcfDeviceGetter(conn).GetByPrimaryKey(SerialNumber);
                    cabinet = new WcfLocationGetter(conn).GetByPrimaryKey(row.InventoryLocationId);
                }
                // Registering the device queues nothing.
                Assert.Empty(PendingUpdates(service));

                // Another admin renames the cabinet while the device is away: the change waits for the device.
                var admin = service.Connect<IDeviceService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                cabinet.Name = "Cabinet 7";
                // Only the location is sent, renamed, with no parent or profiles.
                admin.LocationUpdates(new List<WcfLocationUpdate> { new WcfLocationUpdate { Location = cabinet } });
                // Exactly one row is queued, of type Location, for the cabinet.
                var pending = Assert.Single(PendingUpdates(service));
                Assert.Equal(PendingUpdateTypes.Location, pending.UpdateType);
                Assert.Equal(cabinet.Id, pending.LocationId);

                // The device connects, is handed the change by callback and answers it; the queued row is then cleared.
                var callbacks = new RecordingCallbacks();
                // IDeviceReplying is used so this channel can also send the callback replies
                // declared on it.
                var device = service.Connect<IDeviceReplying>(callbacks);
                var token = device.JwtTokenRequest(SerialNumber, -1, null, null);
                Assert.True(device.JwtTokenAuthenticate(token));
                // The token connection is what makes the service hand over the queued change.
                device.TokenConnect(token, SerialNumber, Version);
                var handed = callbacks.WaitFor(nameof(IDeviceServiceCallback.OnLocationUpdated), TimeSpan.FromSeconds(30));
                Assert.Equal("Cabinet 7", Assert.IsType<WcfLocationUpdate>(Assert.Single(handed)).Location.Name);
                // Sent only after the callback arrives, so it is taken as that callback's reply.
                device.OnLocationUpdatedResponse();
                // The row is cleared after the reply is handled, so it is polled every 100 ms for
                // up to 30 s.
                var waited = System.Diagnostics.Stopwatch.StartNew();
                while (PendingUpdates(service).Count > 0 && waited.Elapsed < TimeSpan.FromSeconds(30))
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Empty(PendingUpdates(service));

                // The device's own tool changes come back through GetToolUpdate; a finished responsibility change is
                // sent to the devices.
                var update = device.GetToolUpdate(row.ToolId.Value);
                // A field changed on the device's tool comes back changed from a fresh
                // GetToolUpdate.
                update.Tool.CustomerID = "CAB-7";
                device.UpdateTools(new List<WcfToolUpdate> { update });
                Assert.Equal("CAB-7", device.GetToolUpdate(row.ToolId.Value).Tool.CustomerID);
                // Reporting the responsibility change finished makes the service call the devices
                // back.
                device.ToolResponsibilityUpdateComplete(row.ToolId.Value);
                var complete = callbacks.WaitFor(nameof(IDeviceServiceCallback.OnToolResponsibilityUpdateComplete), TimeSpan.FromSeconds(30));
                // The callback's arguments are the tool's id and the cabinet's id, in that order.
                Assert.Equal(new object[] { row.ToolId.Value, cabinet.Id }, complete);
                // Answers that callback in the same way as the location callback above.
                device.OnToolResponsibilityUpdateCompleteResponse();
            }
        }
    }
}
