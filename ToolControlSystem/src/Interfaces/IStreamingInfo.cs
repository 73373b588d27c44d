using System.IO;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// The file streaming service proxy and the token that authorizes its use.
    /// </summary>
    public interface IStreamingInfo
    {
        IFileStreamService StreamInterface { get; }
        string StreamToken { get; }
    }

    public static class IStreamingInfoExtensions
    {
        /// <summary>
        /// Overwrites any StreamToken already on fileInfo, so one request object carries the token
        /// of whichever stream info used it last.
        /// </summary>
        public static Stream PullFileFromService(this IStreamingInfo streamInfo, WcfFileTransferRequest fileInfo)
        {
            // Put the stream token in the FileTransferRequest object
            fileInfo.StreamToken = streamInfo.StreamToken;

            // Receive Stream from service
            return streamInfo.StreamInterface.PullFile(fileInfo);
        }

        /// <summary>
        /// The stream from streamGetter is opened only inside the operation scope and is disposed
        /// as soon as PushFile returns.
        /// </summary>
        public static void PushFileToService(this IStreamingInfo streamInfo, WcfFileTransferRequest fileInfo, System.Func<Stream> streamGetter)
        {
            // Put the stream token in the FileTransferRequest object
            fileInfo.StreamToken = streamInfo.StreamToken;
            IFileStreamService serviceInterface = streamInfo.StreamInterface;
            // The cast requires StreamInterface to be a channel proxy. The scope makes the
            // GenericContext set below apply to this call's operation context.
            using(new OperationContextScope((System.ServiceModel.IContextChannel)serviceInterface))
            {
                // Must be set before PushFile, because the request travels with the call's context
                // rather than as a parameter.
                GenericContext<WcfFileTransferRequest>.Current = new GenericContext<WcfFileTransferRequest>(fileInfo);

                using(Stream stream = streamGetter())
                {
                    // Send the result stream along to the service
                    serviceInterface.PushFile(stream);
                }
            }
        }
    }

    public class StreamingInfoBasic : IStreamingInfo
    {
        public StreamingInfoBasic(IFileStreamService streamService, string streamToken)
        {
            StreamInterface = streamService;
            StreamToken = streamToken;
        }

        // IStreamingInfo Recieved from Client over WCF that is used to pass streams between Client and Server
        public IFileStreamService StreamInterface { get; }

        /// <summary>
        /// Settable so a token can be replaced without recreating the service proxy.
        /// </summary>
        public string StreamToken { get; set; }
    }
}
