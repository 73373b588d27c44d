using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// An admin's remote commands go on to the device's callback channel. A device connects over
    /// NetTcp as 007's DeviceServiceConnectionManager does (IDeviceService.Connect, a JWT requested and confirmed,
    /// TokenConnect); with none connected the admin gets ToolNotConnected.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class DeviceCommandTests
    {
        private const string SerialNumber = "Z9AAV001";
        private const string Version = "9.18.1.0403";

        [Fact]
        public void ACommandReachesTheConnectedDeviceAndAnOfflineDeviceIsRefused()
        {
            using (var service = new ServiceOnStandIn("DeviceCommands"))
            {
                service.AddEmployee("ada", "Secret#1");
                // A joined device (joining is behind the licence): its location, its tool and its Devices row.
                var location = new WcfLocation(LocationTypes.KeylessEntry) { Name = "Cabinet 1" };
                using (var conn = service.OpenDatabase())
                {
                    new LocationDb(conn, true).Add(location);
                    var master = new WcfMasterTool { PartNumber = "KE-1", Description = "Keyless entry cabinet" };
                    new MasterToolDb(conn, true, service.Mediator.UserDefinedFieldCache).Add(master);
                    var tool = new WcfTool(master.Id, 0, location.Id, location.Id, null, 0);
                    new ToolsDb(conn, true).Add(tool);
                    new DeviceDb(conn).Add(new WcfDevice { SerialNumber = SerialNumber, SoftwareVersion = Version, InventoryLocationId = location.Id, ToolId = tool.ID });
                }
                var request = new WcfFileTransferRequest { Type = FileTypes.DeviceLog, TypeIndex = 3 };

                var refusals = AdminRefusals.Open(service);
                var offlineAdmin = refusals.CreateChannel();
                Assert.Equal(AuthenticationResult.Success, offlineAdmin.AdminLogIn("ada", "Secret#1", null));
                Assert.Equal(ConditionCodes.ToolNotConnected, AdminReadTests.Refusal(() => offlineAdmin.DeviceFileTransferRequest(request, location.Id)));
                Assert.Equal(ConditionCodes.ToolNotConnected, AdminReadTests.Refusal(() => offlineAdmin.ToolChangeUpdate(new List<WcfToolChangeUpdate>(), location.Id)));
                Assert.Equal(ConditionCodes.ToolNotConnected, AdminReadTests.Refusal(() => offlineAdmin.ToolInstanceChangeMasterToolUpdate(1, 1, location.Id)));
                Assert.Equal(ConditionCodes.DeviceNotFound, AdminReadTests.Refusal(() => offlineAdmin.DeviceFileTransferRequest(request, 1)));
                refusals.Close();

                var deviceCallbacks = new RecordingCallbacks();
                var device = service.Connect<IDeviceService>(deviceCallbacks);
                Assert.Equal(Version, device.Connect(SerialNumber, Version).SoftwareVersion);
                var token = device.JwtTokenRequest(SerialNumber, -1, null, null);
                Assert.True(device.JwtTokenAuthenticate(token));
                device.TokenConnect(token, SerialNumber, Version);

                var admin = service.Connect<IAdminClientService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                // The admin's answer waits for the device's reply to the callback, which Mono's duplex does not return.
                Task.Run(() => admin.DeviceFileTransferRequest(request, location.Id));

                var received = deviceCallbacks.WaitFor(nameof(RecordingCallbacks.OnFileTransferRequest), TimeSpan.FromSeconds(30));
                Assert.NotNull(received);
                var command = (WcfFileTransferRequest)received[0];
                Assert.Equal((FileTypes.DeviceLog, 3), (command.Type, command.TypeIndex));

                // Mono's duplex delivers one callback on a channel: the device connects again with its token, and a
                // tool change from another admin goes to the newest channel.
                var againCallbacks = new RecordingCallbacks();
                service.Connect<IDeviceService>(againCallbacks).TokenConnect(token, SerialNumber, Version);
                var second = service.Connect<IAdminClientService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, second.AdminLogIn("ada", "Secret#1", null));
                Task.Run(() => second.ToolChangeUpdate(new List<WcfToolChangeUpdate> { new WcfToolChangeUpdate(7) }, location.Id));
                var change = againCallbacks.WaitFor(nameof(RecordingCallbacks.OnToolChangeUpdate), TimeSpan.FromSeconds(30));
                Assert.NotNull(change);
                Assert.Equal(7, Assert.Single((List<WcfToolChangeUpdate>)change[0]).Id);
                Assert.Equal(location.Id, ((EventLogInfo)change[2]).DeviceLocationId);
            }
        }
    }
}
