using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A session on a device (a row of the Sessions table); EndTimeString is the time stamp the
    /// session's archive files are named with. A device reports it under the names
    /// DeviceLocationID, EmployeeID and SessionTime, which are the same values.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfSession : ILoggable
    {
        [DataMember]
        public int LocationID { get; set; }

        [DataMember]
        public int SessionID { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string EndTimeString { get; set; }

        /// <summary>
        /// The session files found on the service, filled on request.
        /// </summary>
        [DataMember]
        public FileTypes[] FilesAvailable { get; set; }

        public int DeviceLocationID
        {
            get => LocationID;
            set => LocationID = value;
        }

        public int EmployeeID
        {
            get => SessionID;
            set => SessionID = value;
        }

        public string SessionTime
        {
            get => EndTimeString;
            set => EndTimeString = value;
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(LocationID)} = {LocationID}; ");
            sb.Append($"{nameof(SessionID)} = {SessionID}; ");
            sb.Append("SerialNumber = " + SerialNumber + "; ");
            sb.Append("EndTimeString = " + EndTimeString + "; ");
            return sb.ToString();
        }
    }
}
