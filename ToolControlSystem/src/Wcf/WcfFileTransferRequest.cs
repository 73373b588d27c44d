using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// WCF Contract for request to send a file to or from the service
    /// This uses a one way wcf service to stream the file to/from the service
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(WcfAttachmentPullRequest))]
    [KnownType(typeof(WcfAttachmentPushRequest))]
    public class WcfFileTransferRequest
    {

        /// <summary>
        /// Written only through the SerialNumber setter, which normalizes the value.
        /// </summary>
        private string mSerialNumber;

        /// <summary>
        /// Indicate in log
        /// </summary>
        [ExcludeFromMatchTest]
        [ExcludeFromUpdateTest]
        public int ID { get; set; }

        /// <summary>
        /// Type of file
        /// </summary>
        [DataMember]
        public FileTypes Type { get; set; }

        /// <summary>
        /// Index for the type of file
        /// </summary>
        [DataMember]
        public int TypeIndex { get; set; }

        /// <summary>
        /// Serial number to indicate where the file came from.
        /// </summary>
        [DataMember]
        public string SerialNumber
        {
            get => mSerialNumber;
            set
            {
                // Validation runs only when the value changes. An invalid value is replaced by
                // "NoSerialNumber" rather than rejected, so Validate never sees the raw input.
                if (mSerialNumber != value)
                {
                    // The validator can also rewrite a valid value, and it is the rewritten form
                    // that gets stored.
                    if (SerialNumberValidator.IsValidSerialNumber(value, out string serialNumber))
                    {
                        mSerialNumber = serialNumber;
                    }
                    else
                    {
                        mSerialNumber = "NoSerialNumber";
                    }
                }
            }
        }

        /// <summary>
        /// Whether to download the file from the service to the client (false = upload from client to service)
        /// </summary>
        [DataMember]
        public bool DownloadFromService { get; set; }

        /// <summary>
        /// File name
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Unique identifier.  This should help alleviate this server/client trying to update from the same file.
        /// </summary>
        [DataMember]
        public long TimeStampTicks { get; set; }

        /// <summary>
        /// Streaming start time.
        /// This is filled on the client side when the service is ready to stream,
        /// but has moved the file prefix data into temp storage.
        /// This is the timestamp that the server initally responded "OK".  
        /// This is different from the StreamToken here,
        /// in that this can be time stamped, whereas the token can't know the
        /// time it was sent, and it is in the initial response from this method.
        /// </summary>
        [DataMember]
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// Streaming end time.
        /// This is filled on the service side when the streaming is complete and
        /// the temporary file has been moved to overlay the file.
        /// This is included here more for completeness than needed.
        /// </summary>
        [DataMember]
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Contains service generated information for custom file streaming.
        /// For the image pull case - this is just a file name of the format
        /// NN-NNNNNNNNNNNNNNNNNNN.png  I'm serializing the details I need back to the service on
        /// merely to potentially make the process more generic.
        /// Technically, this isn't even needed here, other than making you send a pull request to the
        /// service on some schedule, even when you don't know when this getting updated.
        /// </summary>
        [DataMember]
        public string StreamToken { get; set; }


        /// <summary>
        /// Gets the Details for Logging
        /// </summary>
        /// <returns></returns>
        public virtual string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(ID)} = {ID}; ");
            sb.Append($"{nameof(Type)} = {Type}; ");
            sb.Append($"{nameof(TypeIndex)} = {TypeIndex}; ");
            sb.Append($"{nameof(DownloadFromService)} = {DownloadFromService}; ");
            sb.Append($"SerialNumber = {SerialNumber}; ");
            sb.Append($"{nameof(TimeStampTicks)} = {TimeStampTicks}; ");
            sb.Append($"FileName = {FileName}; ");
            if (StartTime.HasValue)
            {
                sb.Append($"{nameof(StartTime)} = {StartTime}; ");
            }
            if (EndTime.HasValue)
            {
                sb.Append($"{nameof(EndTime)} = {EndTime}; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Validates this contract
        /// </summary>
        public virtual void Validate()
        {
            // A zero index or zero timestamp passes; only negative values are rejected.
            if (TypeIndex < 0)
            {
                throw new ArgumentException("Invalid index");
            }
            if (TimeStampTicks < 0)
            {
                throw new ArgumentException("Invalid timestamp");
            }
            // A name that contains any directory part changes under GetFileName and is rejected,
            // so a request cannot point at a path outside the target folder. A null name is
            // allowed.
            if (FileName != null)
            {
                // This is a big security check
                if (Path.GetFileName(FileName) != FileName || FileName == "..")
                {
                    throw new ArgumentException("Invalid FileName");
                }
            }
            // The serial number is checked the same way, since it also ends up in file paths.
            if (SerialNumber != null)
            {
                // This is a big security check
                if (Path.GetFileName(SerialNumber) != SerialNumber || SerialNumber == "..")
                {
                    throw new ArgumentException("Invalid SerialNumber");
                }
            }
        }
    }
}
