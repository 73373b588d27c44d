using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// An issued tool with the employee it is issued to and the work location it was taken to,
    /// read together for the issued tool list.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssuedToolDisplay : ILoggable
    {
        [DataMember]
        public WcfIssuedTool IssuedTool { get; set; }

        [DataMember]
        public WcfEmployee Employee { get; set; }

        [DataMember]
        public WcfLocation Location { get; set; }

        [DataMember]
        public WcfLocationGeneric SubLocation { get; set; }

        public string LogInfo()
        {
            return "IssuedTool = " + IssuedTool?.LogInfo() + $"; Employee = {Employee?.Id}; Location = {Location?.Id}; SubLocation = {SubLocation?.Id}; ";
        }
    }
}
