using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Transactions;
using Database.Update;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// A drop-off device over NetTcp (IDropOffDeviceService through the IDeviceService endpoint) against SystemService on
    /// the stand-in: the device's token connection, the employee log in, the tools in process from drop off to
    /// completion, the tracking-bag and personal-tool reads and the log out.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class DropOffDeviceTests
    {
        private const string SerialNumber = "Z9AAV001";

        /// <summary>
        /// The device as JoinServiceStart registers it (no serial number maps to the drop-off type: a keyless-entry one),
        /// an employee holding a profile with the drop-off log-in permission at the company, and a device channel
        /// connected with its token. A refused call's fault cannot be read by Mono's client: its wait ends after 5 s.
        /// </summary>
        internal static IDeviceService ConnectDevice(ServiceOnStandIn service, out WcfEmployee employee)
        {
            employee = service.AddEmployee("dora", "Secret#1");
            // Outside the ambient transaction that Mono's WCF leaves on the thread of a client call (as OpenDatabase).
            using (new TransactionScope(TransactionScopeOption.Suppress))
                service.Mediator.ExecuteUpdater(new DeviceServiceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = SerialNumber, SoftwareVersion = "9.18.1.0403" }, ParentLocationId = 1 }, service.Mediator.UserDefinedFieldCache, false), employee.Id);
            using (var conn = service.OpenDatabase())
            {
                var profile = new WcfProfile { Name = "Courier", Permissions = new[] { new WcfPermission(Permissions.DropOffDeviceLogIn, true) } };
                new ProfileDb(conn, true).Add(profile);
                new EmployeeLocationProfilesDb(conn).UpdateLocationProfilesForEmployee(employee.Id, new[] { new WcfProfileRelation { ProfileID = profile.Id, TargetID = 1 } });
            }
            var device = service.ConnectForRefusal<IDeviceService>(new RecordingCallbacks());
            var token = device.JwtTokenRequest(SerialNumber, 0, null, null);
            Assert.True(device.JwtTokenAuthenticate(token));
            device.TokenConnect(token, SerialNumber, "9.18.1.0403");
            return device;
        }

        [Fact]
        public void DropOffDeviceCarriesToolsThroughTheirProcess()
        {
            using (var service = new ServiceOnStandIn("DropOff"))
            {
                var device = ConnectDevice(service, out var employee);
                Assert.Null(device.LogIn(AuthenticationCredentialTypes.UserNamePassword, "dora", "wrong"));
                Assert.Null(device.LogIn(AuthenticationCredentialTypes.Badge, "NO-BADGE"));
                var logIn = device.LogIn(AuthenticationCredentialTypes.UserNamePassword, "dora", "Secret#1");
                Assert.Equal(employee.Id, logIn.Employee.Id);
                Assert.True(logIn.Permissions[(int)Permissions.DropOffDeviceLogIn]);

                var tools = device.PersonalToolUpdate(new List<WcfPersonalTool>
                {
                    new WcfPersonalTool { Id = -1, OwnerId = employee.Id, PartNumber = "PT-1", Description = "Own wrench" },
                    new WcfPersonalTool { Id = -1, OwnerId = employee.Id, PartNumber = "PT-2", Description = "Own meter" },
                }, false).Select(t => t.Id).ToList();
                Assert.True(device.ValidateAvailableTag("BAG-1"));
                var dropped = device.DropOffTools(new List<int>(), tools, 3, null, "BAG-1");
                var deviceLocationId = dropped[0].LocationId;
                Assert.Equal(new[] { ToolStatuses.DroppedOff }, device.GetPersonalTool(tools[0]).Statuses);

                Assert.Null(device.TagLookup("NO-SUCH-TAG"));
                var bag = device.TrackingBagGet("BAG-1");
                Assert.Equal(2, bag.ToolsInProcess.Count);
                Assert.Equal(tools, device.PersonalToolsGetByTrackingId(bag.Id).Select(t => t.Id).OrderBy(id => id));
                Assert.Equal(bag.Id, device.TrackingBagPickupListGet().Single().Id);
                var processes = device.ToolsInProcessFilterByLocationIdOrDestLocationId(deviceLocationId);
                Assert.All(processes, p => Assert.Equal(3, p.Compartment));

                // Picked up: both in transit. Confirmed: the one not in the bag leaves its process.
                device.PickUpTools(processes.Select(p => p.Id).ToList(), null);
                Assert.Equal(new[] { ToolStatuses.InTransit }, device.GetPersonalTool(tools[1]).Statuses);
                device.ConfirmTools(new List<int> { processes[0].Id }, new List<int> { processes[1].Id }, null);
                Assert.Equal(new[] { ToolStatuses.Confirmed }, device.GetPersonalTool(processes[0].PersonalToolID.Value).Statuses);
                Assert.Single(device.ToolsInProcessFilterByLocationIdOrDestLocationId(deviceLocationId));

                // Delivered to the employee at the company, left waiting in compartment 2, received.
                var delivering = device.DeliveringTools(new List<int>(), new List<int> { processes[0].PersonalToolID.Value }, employee.Id, employee.Id, 1, true).Single();
                Assert.Equal(1, delivering.DestLocationId);
                device.ToolsWaitingToBeReceived(2, employee.Id, new List<int> { processes[0].Id });
                Assert.Equal(new[] { ToolStatuses.WaitingToBeReceived }, device.GetPersonalTool(processes[0].PersonalToolID.Value).Statuses);
                device.ReceiveTools(new List<int>(), new List<int> { processes[0].PersonalToolID.Value });
                Assert.Empty(device.GetPersonalTool(processes[0].PersonalToolID.Value).Statuses);

                // The other tool dropped off again and its process completed.
                device.DropOffTools(new List<int>(), new List<int> { processes[1].PersonalToolID.Value }, 1, null, null);
                device.CompleteToolProcesses(new List<int>(), new List<int> { processes[1].PersonalToolID.Value }, true);
                Assert.Empty(device.ToolsInProcessFilterByLocationIdOrDestLocationId(deviceLocationId));

                // Logged out: a personal tool sent with the employee as the override is stored, and the operations that
                // need the employee are refused.
                device.LogOut();
                var own = new WcfPersonalTool { Id = -1, OwnerId = employee.Id, PartNumber = "PT-3", Description = "Own file" };
                Assert.True(device.PersonalToolUpdate(new List<WcfPersonalTool> { own }, false, employee.Id).Single().Id > 0);
                Assert.ThrowsAny<TimeoutException>(() => device.TrackingBagPickupListGet());
                var refusal = service.Faults.WaitFor(TimeSpan.FromSeconds(5)).Condition;
                Assert.Equal(ConditionCodes.ValidationRequired, refusal.Condition);
                Assert.Equal(ConditionLocations.TrackingBagPickupListGet, refusal.Location);
            }
        }
    }
}
