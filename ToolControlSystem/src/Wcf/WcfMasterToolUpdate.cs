using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A master tool with what hangs off it: maintenances, certifications, kit template, quantity
    /// monitors and master data. Null parts are left as they are.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterToolUpdate : ILoggable
    {
        [DataMember]
        private int mId;

        /// <summary>
        /// An update of the parts hanging off an existing master, without the master itself.
        /// </summary>
        public WcfMasterToolUpdate(int id)
        {
            mId = id;
        }

        /// <param name="userDefinedFieldIndeces">The user-defined fields that masterTool.UserDefinedFields hold values for.</param>
        public WcfMasterToolUpdate(WcfMasterTool masterTool, int[] userDefinedFieldIndeces)
        {
            MasterTool = masterTool;
            mId = masterTool.Id;
            UserDefinedFieldIndeces = userDefinedFieldIndeces;
        }

        protected WcfMasterToolUpdate()
        {
        }

        /// <summary>
        /// The master's id; follows MasterTool, which gets its stored id when it is added.
        /// </summary>
        public int Id => MasterTool?.Id ?? mId;

        [DataMember]
        public WcfMasterTool MasterTool { get; set; }

        [DataMember]
        public int[] UserDefinedFieldIndeces { get; set; }

        [DataMember]
        public WcfMasterMaintenance[] MasterMaintenances { get; set; }

        /// <summary>
        /// Ids of the certifications needed to use the master's tools.
        /// </summary>
        [DataMember]
        public int[] Certifications { get; set; }

        [DataMember]
        public WcfMasterToolParentChild[] KitTemplate { get; set; }

        [DataMember]
        public WcfToolQuantityMonitor[] ToolQuantityMonitors { get; set; }

        [DataMember]
        public WcfMasterToolData MasterToolData { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            if (MasterTool != null)
            {
                sb.Append("MasterTool = " + MasterTool.LogInfo() + "; ");
            }
            if (UserDefinedFieldIndeces != null)
            {
                sb.Append($"{nameof(UserDefinedFieldIndeces)} = {string.Join(",", UserDefinedFieldIndeces)}; ");
            }
            if (MasterMaintenances != null)
            {
                foreach (var maintenance in MasterMaintenances)
                {
                    sb.Append("MasterMaintenance = " + maintenance?.LogInfo() + "; ");
                }
            }
            if (Certifications != null)
            {
                sb.Append($"{nameof(Certifications)} = {string.Join(",", Certifications)}; ");
            }
            if (KitTemplate != null)
            {
                foreach (var link in KitTemplate)
                {
                    sb.Append("KitTemplate = " + link?.LogInfo() + "; ");
                }
            }
            if (ToolQuantityMonitors != null)
            {
                sb.Append($"{nameof(ToolQuantityMonitors)} count {ToolQuantityMonitors.Length}; ");
            }
            if (MasterToolData != null)
            {
                sb.Append("MasterToolData = " + MasterToolData.LogInfo() + "; ");
            }
            return sb.ToString();
        }
    }
}
