using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;
using ObjectTypes = ToolControlSystem.Wcf.WcfAttachmentInfoTransferRequest.ObjectTypes;

namespace ServiceTests
{
    /// <summary>
    /// An admin client reads sessions, ROIs, personal tools and their tool in process, and keeps an
    /// employee's attachment links, over NetTcp against SystemService on the stand-in.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminReadTests
    {
        [Fact]
        public void AdminReadsRowsAndAddsAndDeletesAnAttachmentLink()
        {
            using (var service = new ServiceOnStandIn("AdminReads"))
            {
                var ada = service.AddEmployee("ada", "Secret#1");
                var roi = new WcfRoi { X = 10, Y = 20, Width = 30, Height = 40 };
                var personalTool = new WcfPersonalTool { OwnerId = ada.Id, PartNumber = "PN-1", Description = "Own wrench" };
                using (var conn = service.OpenDatabase())
                {
                    new SessionDb(conn).Add(new WcfSession { LocationID = 1, SessionID = 7, SerialNumber = "Z9AAV001", EndTimeString = "20261214" });
                    new RoiDb(conn, true).Add(roi);
                    new PersonalToolsDb(conn).Add(personalTool);
                    new ToolsInProcessDb(conn).Add(new WcfToolInProcess { PersonalToolID = personalTool.Id, StartTime = DateTime.UtcNow, OriginatorID = ada.Id, RespEmpId = ada.Id, LocationId = 1 });
                }
                var callbacks = new RecordingCallbacks();
                var admin = service.Connect<IAdminClientService>(callbacks);
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));

                var session = admin.GetSessionInfo(1, 7);
                Assert.Equal("Z9AAV001", session.SerialNumber.Trim());
                Assert.Empty(session.FilesAvailable);
                Assert.Null(admin.GetSessionInfo(1, 8));
                var readRoi = admin.GetRoiInfo(roi.ID);
                Assert.Equal((10, 20, 30, 40), (readRoi.X, readRoi.Y, readRoi.Width, readRoi.Height));
                var readTool = admin.GetPersonalTool(personalTool.Id);
                Assert.Equal(("PN-1", "ada Test"), (readTool.PartNumber, readTool.OwnerDisplayName));
                var inProcess = admin.GetToolInProcessByPersonalToolId(personalTool.Id);
                Assert.Equal((1, "ada Test"), (inProcess.LocationId, inProcess.OriginatorDisplayName));

                Assert.Null(admin.GetAttachmentInfo(ObjectTypes.Employee, ada.Id));
                admin.AddAttachmentLink(ObjectTypes.Employee, ada.Id, new WcfAttachmentFileInfo(0, "Manual", "The manual", ada.Id, new Uri("https://manuals.example/wrench")));
                var link = Assert.Single(admin.GetAttachmentInfo(ObjectTypes.Employee, ada.Id));
                Assert.Equal(("Manual", "https://manuals.example/wrench"), (link.DisplayName, link.FileLink.OriginalString));

                // The deletion's callback to this admin can overtake the reply and leave Mono's client waiting: not awaited.
                Task.Run(() => admin.DeleteAttachment(ObjectTypes.Employee, ada.Id, link));
                // The deletion is written to the event log and sent to the logged-in admins.
                // (RecordingCallbacks records the array of logs as the call's arguments.)
                var logged = callbacks.WaitFor(nameof(RecordingCallbacks.OnEventLogsUpdated), TimeSpan.FromSeconds(30));
                Assert.NotNull(logged);
                var deleted = (WcfEventLog)Assert.Single(logged);
                Assert.Equal(((int?)ada.Id, "https://manuals.example/wrench"), (deleted.AffectedEmployeeId, deleted.Data));
                // Read on a second admin's channel: after a callback, Mono's duplex channel is not dependable.
                var reader = service.Connect<IAdminClientService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, reader.AdminLogIn("ada", "Secret#1", null));
                Assert.Empty(reader.GetAttachmentInfo(ObjectTypes.Employee, ada.Id));
            }
        }

        [Fact]
        public void ReadsNeedALoggedInAdminAndALinkNeedsAnActiveObject()
        {
            using (var service = new ServiceOnStandIn("AdminReadRefusals"))
            {
                var ada = service.AddEmployee("ada", "Secret#1");
                var factory = AdminRefusals.Open(service);
                var admin = factory.CreateChannel();
                var link = new WcfAttachmentFileInfo(0, "Manual", null, ada.Id, new Uri("https://manuals.example/wrench"));

                Assert.Equal(ConditionCodes.ValidationRequired, Refusal(() => admin.GetRoiInfo(1)));
                Assert.Equal(ConditionCodes.ValidationRequired, Refusal(() => admin.AddAttachmentLink(ObjectTypes.Employee, ada.Id, link)));
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                var refusal = Assert.Throws<FaultException<CustomFault>>(() => admin.AddAttachmentLink(ObjectTypes.Employee, ada.Id + 1, link));
                Assert.Equal(ValidationErrorTypes.ForeignKeyNotFound, Assert.Single(refusal.Detail.ValidationErrors).Type);
                Assert.Equal(ConditionCodes.InvalidData, Refusal(() => admin.AddAttachmentLink(ObjectTypes.Employee, ada.Id, new WcfAttachmentFileInfo(0, "File", null, ada.Id, (Uri)null))));
                Assert.Equal(ConditionCodes.FileNotFound, Refusal(() => admin.DeleteAttachment(ObjectTypes.Employee, ada.Id, link)));
                factory.Close();
            }
        }

        internal static ConditionCodes Refusal(Action call) =>
            Assert.Throws<FaultException<CustomFault>>(call).Detail.Condition.Condition;
    }
}
