using System;
using System.ServiceModel;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// The admin clients' session, over NetTcp against SystemService on the stand-in: connect, log in
    /// (wrong, blank, right password; a forced password change), the log-in check, the stream token, log-out, and
    /// the refusals of a check after log-out and of GetServiceInfo (a device's request) to an admin.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminSessionTests
    {
        [Fact]
        public void AdminSession()
        {
            using (var service = new ServiceOnStandIn("AdminSession"))
            {
                var ada = service.AddEmployee("ada", "Secret#1");
                var bob = service.AddEmployee("bob", "Bobby#11");
                using (var conn = service.OpenDatabase())
                {
                    var access = new EmployeeAccessDb(conn).GetById(bob.Id);
                    access.ForcePwChange = true;
                    new EmployeeAccessDb(conn).Update(access);
                }
                var callbacks = new RecordingCallbacks();
                var admin = service.Connect<IAdminClientService>(callbacks);

                var info = admin.AdminConnect("test-admin", "9.18.1.0403");
                Assert.Equal(service.Preferences.DatabaseName, info.DbInfo.Database);
                Assert.Equal(AuthenticationResult.UnknownError, admin.AdminLogIn("ada", "wrong password", null));
                Assert.Equal(AuthenticationResult.BlankPassword, admin.AdminLogIn("ada", "", null));
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                Assert.Equal(ada.Id, admin.AdminLogInCheck());
                Assert.False(string.IsNullOrEmpty(admin.StreamTokenRequest()));
                admin.AdminLogOut();

                // The change is an employee update: its callback reaches the logged-in admin. Mono's duplex channel then
                // takes the client's next request for the callback's reply, so the next calls go on a new channel.
                Assert.Equal(AuthenticationResult.ForcePasswordChange, admin.AdminLogIn("bob", "Bobby#11", null));
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("bob", "Bobby#11", "Robert#22"));
                var update = (WcfEmployeeUpdate)callbacks.WaitFor(nameof(RecordingCallbacks.OnEmployeeUpdated), TimeSpan.FromSeconds(10))[0];
                Assert.Equal(bob.Id, update.Employee.Id);
                Assert.False(update.EmployeeAccess.ForcePwChange);

                admin = service.ConnectForRefusal<IAdminClientService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.UnknownError, admin.AdminLogIn("bob", "Bobby#11", null));
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("bob", "Robert#22", null));
                Assert.Equal(bob.Id, admin.AdminLogInCheck());
                admin.AdminLogOut();
                Assert.ThrowsAny<TimeoutException>(() => admin.AdminLogInCheck());
                Assert.Equal(ConditionCodes.ValidationRequired, service.Faults.WaitFor(TimeSpan.FromSeconds(5)).Condition.Condition);

                // GetServiceInfo is IDeviceService's, which takes in IAdminClientService on the same endpoint.
                var device = service.ConnectForRefusal<IDeviceService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, device.AdminLogIn("ada", "Secret#1", null));
                Assert.ThrowsAny<TimeoutException>(() => device.GetServiceInfo());
                var refusal = service.Faults.WaitFor(TimeSpan.FromSeconds(5)).Condition;
                Assert.Equal(ConditionCodes.ValidationRequired, refusal.Condition);
                Assert.Equal(ConditionLocations.SystemGetService, refusal.Location);
            }
        }
    }
}
