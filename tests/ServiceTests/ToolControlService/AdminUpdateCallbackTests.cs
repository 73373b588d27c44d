using System;
using System.Threading.Tasks;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// With two admins logged in over NetTcp, an update by one reaches the other's
    /// IAdminClientServiceCallback (the first callback on a channel: Mono's duplex does not return its reply).
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminUpdateCallbackTests
    {
        [Fact]
        public void AnUpdateByOneAdminReachesTheOther()
        {
            using (var service = new ServiceOnStandIn("AdminCallbacks"))
            {
                service.AddEmployee("ada", "Secret#1");
                service.AddEmployee("bob", "Secret#2");
                var adaCallbacks = new RecordingCallbacks();
                var bobCallbacks = new RecordingCallbacks();
                var ada = service.Connect<IAdminClientService>(adaCallbacks);
                var bob = service.Connect<IAdminClientService>(bobCallbacks);
                Assert.Equal(AuthenticationResult.Success, ada.AdminLogIn("ada", "Secret#1", null));
                Assert.Equal(AuthenticationResult.Success, bob.AdminLogIn("bob", "Secret#2", null));

                var text = new WcfCustomText { Localized = false, en = "mm", de = "mm", es = "mm", fr = "mm", it = "mm", ja = "mm", ko = "mm", pt = "mm", zh = "mm" };
                // Ada is sent the same callback, which can overtake her reply and leave Mono's client waiting: her answer is
                // not awaited.
                Task.Run(() => ada.UnitUpdate(new WcfUnit { CustomText = text, AllowDecimals = true }));

                var received = bobCallbacks.WaitFor(nameof(RecordingCallbacks.OnUnitUpdated), TimeSpan.FromSeconds(30));
                Assert.NotNull(received);
                var update = (WcfUnit)received[0];
                Assert.True(update.Id > 0);
                Assert.Equal(("mm", true), (update.CustomText.en, update.AllowDecimals));
                using (var conn = service.OpenDatabase())
                {
                    Assert.Equal("mm", new WcfUnitGetter(conn).GetByPrimaryKey(update.Id).CustomText.en);
                }
            }
        }
    }
}
