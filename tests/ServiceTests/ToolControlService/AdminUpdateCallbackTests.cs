using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// Job 4 of issue 19: with two admins logged in over NetTcp, an update by one reaches the other's
    /// IAdminClientServiceCallback (the first callback on a channel: Mono's duplex does not return its reply).
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminUpdateCallbackTests
    {
        [Fact]
        public void AnUpdateByOneAdminReachesTheOther()
        {
            using (var service = new ServiceOnStandIn("AdminCallbacks"))
            using (var endpoint = new AdminEndpoint())
            {
                service.AddEmployee("ada", "Secret#1");
                service.AddEmployee("bob", "Secret#2");
                var adaCallbacks = new RecordingCallbacks();
                var bobCallbacks = new RecordingCallbacks();
                var ada = endpoint.Connect(adaCallbacks);
                var bob = endpoint.Connect(bobCallbacks);
                Assert.Equal(AuthenticationResult.Success, ada.AdminLogIn("ada", "Secret#1", null));
                Assert.Equal(AuthenticationResult.Success, bob.AdminLogIn("bob", "Secret#2", null));

                var text = new WcfCustomText { Localized = false, en = "mm", de = "mm", es = "mm", fr = "mm", it = "mm", ja = "mm", ko = "mm", pt = "mm", zh = "mm" };
                var unit = ada.UnitUpdate(new WcfUnit { CustomText = text, AllowDecimals = true });

                var received = bobCallbacks.WaitFor(nameof(RecordingCallbacks.OnUnitUpdated), TimeSpan.FromSeconds(30));
                Assert.NotNull(received);
                var update = (WcfUnit)received[0];
                Assert.True(unit.Id > 0);
                Assert.Equal(unit.Id, update.Id);
                Assert.Equal(("mm", true), (update.CustomText.en, update.AllowDecimals));
            }
        }
    }
}
