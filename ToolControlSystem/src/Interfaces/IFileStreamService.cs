/*
 * Declares the streamed transfers: pushing a file, pulling a file, pulling database or report data
 * with a token, and downloading update packages for each kind of client. Each operation takes or
 * returns a Stream. A caller reads a returned stream to its end and closes it to finish the call.
 */
using System.IO;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Streamed file transfers between the clients and the service (its own endpoint, no session).
    /// </summary>
    [ServiceContract]
    public interface IFileStreamService
    {
        /// <summary>
        /// The stream is the only parameter, because WCF streaming allows no other body parameter
        /// beside a Stream. So no file details travel as separate arguments here, unlike PullFile.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void PushFile(Stream data);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream PullFile(WcfFileTransferRequest fileInfo);

        /// <summary>
        /// Takes a token string beside its request, as PullSectionReportData does. The seven
        /// download operations take no argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DbStream(WcfDbStreamRequest request, string streamToken);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadAdminUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadAdminUpdateLocalUser();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadDeviceUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadToolCribUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadKioskUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadPortalUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadKeylessEntryUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream PullSectionReportData(WcfReportRequestData request, string streamToken);
    }
}
