using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One child of a kit template (a row of the MasterToolsParentChild table): the child master,
    /// optionally at a generic location, with its minimum and reload quantities.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterToolParentChild : ILoggable
    {
        public WcfMasterToolParentChild(int parentId, int childId, int? locationGenericsId, decimal minQuantity, decimal? reloadQuantity = null)
        {
            ParentId = parentId;
            ChildId = childId;
            LocationGenericsId = locationGenericsId;
            MinQuantity = minQuantity;
            ReloadQuantity = reloadQuantity;
        }

        [DataMember]
        public int ParentId { get; set; }

        [DataMember]
        public int ChildId { get; set; }

        [DataMember]
        public int? LocationGenericsId { get; set; }

        [DataMember]
        public decimal MinQuantity { get; set; }

        [DataMember]
        public decimal? ReloadQuantity { get; set; }

        /// <summary>
        /// False when other is the same template row (same parent, child and generic location).
        /// </summary>
        public bool IsUnique(WcfMasterToolParentChild other) => IsUnique(other.ParentId, other.ChildId, other.LocationGenericsId);

        public bool IsUnique(int parentId, int childId, int? locationGenericsId)
        {
            return !(ParentId == parentId && ChildId == childId && LocationGenericsId == locationGenericsId);
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ParentId)} = {ParentId}; ");
            sb.Append($"{nameof(ChildId)} = {ChildId}; ");
            sb.Append($"{nameof(LocationGenericsId)} = {LocationGenericsId}; ");
            sb.Append($"{nameof(MinQuantity)} = {MinQuantity}; ");
            sb.Append($"{nameof(ReloadQuantity)} = {ReloadQuantity}; ");
            return sb.ToString();
        }
    }
}
