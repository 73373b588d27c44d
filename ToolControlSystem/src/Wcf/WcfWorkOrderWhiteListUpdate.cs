using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The whole list of accepted work orders, replacing the stored one.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfWorkOrderWhiteListUpdate : ILoggable
    {
        [DataMember]
        public string[] WhiteList { get; set; }

        public string LogInfo()
        {
            return WhiteList == null ? "WhiteList = null; " : $"{nameof(WhiteList)} count {WhiteList.Length}; ";
        }
    }
}
