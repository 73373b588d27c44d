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
    /// Job 2 of the admin clients: master-data and configuration updates over NetTcp against SystemService on the
    /// stand-in, each read back through its getter, with its change in the event log and its callback to the admin.
    /// Mono's duplex channel takes the client's next request for the reply of the update's callback, so each update
    /// goes on a newly logged-in admin channel.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminUpdateTests
    {
        private const string Password = "Secret#1";

        /// <summary>The service, with an employee who has the Administrator profile at the root location.</summary>
        private static ServiceOnStandIn StartService(string name)
        {
            var service = new ServiceOnStandIn(name);
            var admin = service.AddEmployee("ada", Password);
            using (var conn = service.OpenDatabase())
            {
                var profileId = new ProfileDb(conn).GetActiveIdByName("Administrator");
                new EmployeeLocationProfilesDb(conn).Add(new WcfProfileToLocation { OwnerID = admin.Id, ProfileID = profileId, LocationID = 1 });
            }
            return service;
        }

        private static IAdminClientService LogIn(ServiceOnStandIn service, RecordingCallbacks callbacks = null, bool refusal = false)
        {
            var admin = refusal ? service.ConnectForRefusal<IAdminClientService>(callbacks ?? new RecordingCallbacks()) : service.Connect<IAdminClientService>(callbacks ?? new RecordingCallbacks());
            Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", Password, null));
            return admin;
        }

        /// <summary>
        /// One update on a newly logged-in channel, with the callback named, when one is. (Under Mono a log-in can wait
        /// up to a minute for threads held by callbacks whose replies Mono's duplex channel loses.)
        /// </summary>
        private static void Update(ServiceOnStandIn service, Action<IAdminClientService> call, string callback = null)
        {
            var callbacks = new RecordingCallbacks();
            call(LogIn(service, callbacks));
            if (callback != null)
                Assert.NotNull(callbacks.WaitFor(callback, TimeSpan.FromSeconds(10)));
        }

        private static List<WcfEventLog> Events(ServiceOnStandIn service)
        {
            using (var conn = service.OpenDatabase())
                return new WcfEventLogGetter(conn).GetAll();
        }

        [Fact]
        public void EmployeesGroupsAndLocations()
        {
            using (var service = StartService("EmployeeUpdates"))
            {
                int profileId;
                using (var conn = service.OpenDatabase())
                    profileId = new ProfileDb(conn).GetActiveIdByName("Administrator");

                // A location under the root: the tree and its closure table.
                var callbacks = new RecordingCallbacks();
                var location = new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.WorkLocation) { Name = "Hangar 2" }, ParentId = 1 };
                location = LogIn(service, callbacks).LocationUpdates(new List<WcfLocationUpdate> { location })[0];
                Assert.NotNull(callbacks.WaitFor(nameof(RecordingCallbacks.OnLocationUpdated), TimeSpan.FromSeconds(10)));
                using (var conn = service.OpenDatabase())
                {
                    var stored = new WcfLocationUpdateGetter(conn).GetAll().Single(l => l.Location.Name == "Hangar 2");
                    Assert.Equal(1, stored.ParentId);
                    Assert.True(new LocationTreeDb(conn).DoesRelationExist(new WcfIdRelation { Id1 = 1, Id2 = stored.Location.Id }));
                    location = stored;
                }

                // A group, then an employee with badge, group, profile at the new location and password.
                var group = new WcfGroupUpdate { Group = new WcfGroup { Name = "Night crew", HomeLocationId = 1 }, Employees = new List<int>(), LocationProfiles = new List<WcfProfileRelation>() };
                group = LogIn(service).GroupUpdates(new List<WcfGroupUpdate> { group })[0];
                int groupId;
                using (var conn = service.OpenDatabase())
                    groupId = new WcfGroupUpdateGetter(conn).GetAll().Single(g => g.Group.Name == "Night crew").Group.Id;

                var employee = new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee { FirstName = "Cy", LastName = "Clerk", DisplayName = "Cy Clerk", UserName = "cy", Badge = "B-1001", HomeLocationId = 1 },
                    EmployeeAccess = new WcfEmployeeAccess { PwHash = "Clerk#123" },
                    Groups = new List<int> { groupId },
                    LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { ProfileID = profileId, TargetID = location.Location.Id } },
                    Certifications = new List<int>(),
                };
                callbacks = new RecordingCallbacks();
                LogIn(service, callbacks).EmployeeUpdates(new List<WcfEmployeeUpdate> { employee });
                Assert.NotNull(callbacks.WaitFor(nameof(RecordingCallbacks.OnEmployeeUpdated), TimeSpan.FromSeconds(10)));
                using (var conn = service.OpenDatabase())
                {
                    var stored = new WcfEmployeeUpdateGetter(conn).GetAll().Single(e => e.Employee.UserName == "cy");
                    Assert.Equal("B-1001", stored.Employee.Badge);
                    Assert.Equal(new[] { groupId }, stored.Groups);
                    Assert.Contains(stored.LocationProfiles, p => p.ProfileID == profileId && p.TargetID == location.Location.Id);
                }
                Assert.Equal(AuthenticationResult.Success, service.Connect<IAdminClientService>(new RecordingCallbacks()).AdminLogIn("cy", "Clerk#123", null));

                var events = Events(service);
                Assert.Contains(events, e => e.Action == LogActions.LocationAdded);
                Assert.Contains(events, e => e.Action == LogActions.LocationParentAdded && e.LocationDestID == 1);
                Assert.Contains(events, e => e.Action == LogActions.GroupAdded && e.GroupID == groupId);
                Assert.Contains(events, e => e.Action == LogActions.EmployeeAdded);
                Assert.Contains(events, e => e.Action == LogActions.EmployeeAccessAdded);
                Assert.Contains(events, e => e.Action == LogActions.BadgeAdded && e.Data == "B-1001");
            }
        }
        private static WcfCustomText Text(string text) => new WcfCustomText { de = text, en = text, es = text, fr = text, it = text, ja = text, ko = text, pt = text, zh = text };
    }
}
