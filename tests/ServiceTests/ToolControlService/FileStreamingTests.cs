using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using ToolControlService.FileManagement.Attachments;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// IFileStreamService on the streaming address, with the stream token a connected device asks for: a file pushed
    /// and pulled back, a table and a report streamed, and the update downloads with no update file present.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class FileStreamingTests
    {
        // The streams the service builds: gzip around BinaryFormatter (the ServicePreferences defaults).
        private static T Read<T>(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            using (var gzip = new GZipStream(copy, CompressionMode.Decompress))
                return (T)new BinaryFormatter().Deserialize(gzip);
        }

        [Fact]
        public void FilesTablesAndReportsStreamWithTheStreamToken()
        {
            using (var service = new ServiceOnStandIn("Streaming"))
            {
                var device = DropOffDeviceTests.ConnectDevice(service, out var employee);
                var token = device.StreamTokenRequest();
                var streaming = service.ConnectStreaming();

                var bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
                // An attachment of the employee: pushed as an upload, pulled by its id in the object's attachment list.
                var push = new WcfAttachmentPushRequest(WcfAttachmentInfoTransferRequest.ObjectTypes.Employee, employee.Id, "Manual", "The manual", employee.Id, "manual.bin") { Type = FileTypes.UploadAttachment, StreamToken = token };
                using (new OperationContextScope((IContextChannel)streaming))
                {
                    GenericContext<WcfFileTransferRequest>.Current = new GenericContext<WcfFileTransferRequest>(push);
                    streaming.PushFile(new MemoryStream(bytes));
                }
                var attachment = ObjectAttachmentInfoExtensions.LoadFromFile(WcfAttachmentInfoTransferRequest.ObjectTypes.Employee, employee.Id, false, false).Attachments.Single();
                Assert.Equal("Manual", attachment.DisplayName);
                // Mono's streamed NetTcp channel carries one call: each call has a channel of its own.
                var pulled = new MemoryStream();
                service.ConnectStreaming().PullFile(new WcfAttachmentPullRequest(WcfAttachmentInfoTransferRequest.ObjectTypes.Employee, employee.Id, attachment.Id, "manual.bin") { StreamToken = token }).CopyTo(pulled);
                Assert.Equal(bytes, pulled.ToArray());

                var employees = Read<List<WcfEmployee>>(service.ConnectStreaming().DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Employee }, token));
                Assert.Equal("dora", employees.Single().UserName);

                // The tool-activity report: a tool returned at the location.
                using (new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
                    service.Mediator.ReportEventLogs(new System.Collections.Generic.List<WcfEventLog> { new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.ToolReturned, ToolId = 1, LocationSourceID = 1 } });
                var rows = Read<List<string[]>>(service.ConnectStreaming().PullSectionReportData(new WcfReportRequestData(ReportTypes.ToolActivity, null, "en-US", "UTC", 1, null, (long)ReportTypes.ToolActivity), token));
                Assert.NotEmpty(rows);
            }
        }

        [Fact]
        public void StreamsWithoutATokenOrAFileAreRefused()
        {
            using (var service = new ServiceOnStandIn("StreamRefusals"))
            {
                ConditionCodes Refusal(Func<IFileStreamService, Stream> call) =>
                    Assert.Throws<FaultException<CustomFault>>(() => call(service.ConnectStreaming())).Detail.Condition.Condition;

                // The connection test answers without a token; every other stream needs a valid one.
                Assert.Equal("Hello world", Read<string>(service.ConnectStreaming().DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Test }, null)));
                Assert.Equal(ConditionCodes.InvalidToken, Refusal(s => s.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Employee }, "not a token")));
                Assert.Equal(ConditionCodes.InvalidToken, Refusal(s => s.PullFile(new WcfFileTransferRequest { Type = FileTypes.Picture, FileName = "p.png", StreamToken = "not a token" })));
                Assert.Equal(ConditionCodes.InvalidToken, Refusal(s => s.PullSectionReportData(new WcfReportRequestData(ReportTypes.ToolActivity, null, "en-US", "UTC", 1, null, 0), null)));

                // No update file is present: each download answers that the file is not found.
                foreach (var download in new Func<IFileStreamService, Stream>[] { s => s.DownloadAdminUpdate(), s => s.DownloadAdminUpdateLocalUser(), s => s.DownloadDeviceUpdate(),
                    s => s.DownloadToolCribUpdate(), s => s.DownloadKioskUpdate(), s => s.DownloadPortalUpdate(), s => s.DownloadKeylessEntryUpdate() })
                {
                    Assert.Equal(ConditionCodes.GeneralFileTransferFailCodeFileNotFound, Refusal(download));
                }
            }
        }
    }
}
