using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// Tool-crib seats are behind the licence, and no licence can be made here: the seat request
    /// answers NoValidLicense, and the session and log-out requests that rest on a granted seat are refused.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class ToolCribSeatTests
    {
        [Fact]
        public void SeatsAnswerNoValidLicense()
        {
            using (var service = new ServiceOnStandIn("ToolCribSeats"))
            {
                var ada = service.AddEmployee("ada", "Secret#1");
                var factory = AdminRefusals.Open(service);
                var attendant = factory.CreateChannel();
                Assert.Equal(AuthenticationResult.Success, attendant.AdminLogIn("ada", "Secret#1", null));

                Assert.Equal(ConditionCodes.NoValidLicense, AdminReadTests.Refusal(() => attendant.SeatAttendantLoginRequest(1)));
                // No seat was granted, so no attendant is logged in to a device.
                Assert.Equal(ConditionCodes.GeneralExceptionCaught, AdminReadTests.Refusal(() => attendant.SeatSessionStartRequest(ada.Id, new WcfLocation(LocationTypes.WorkLocation), 1, null, "WO-1")));
                Assert.Equal(ConditionCodes.GeneralExceptionCaught, AdminReadTests.Refusal(() => attendant.SeatSessionCompleteRequest(null)));
                Assert.Equal(ConditionCodes.GeneralExceptionCaught, AdminReadTests.Refusal(() => attendant.SeatAttendantLogoutRequest()));
                factory.Close();
            }
        }
    }
}
