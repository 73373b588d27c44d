/*
 * Asks for one specific existing attachment of an object. It extends the attachment-info request
 * with the attachment's id, always leaves RecycleBin false, and adds the id to the log text.
 */
using System;
using System.Text;
using ToolControlSystem.Interfaces;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfAttachmentPullRequest : WcfAttachmentInfoTransferRequest
    {
        /// <summary>
        /// The base constructor receives false for recycleBin, so a pull never targets the recycle
        /// bin.
        /// </summary>
        public WcfAttachmentPullRequest(ObjectTypes objectType, Int32 objectId, Int32 attachmentId, string fileName) : base(objectType, objectId, fileName, false)
        {
            this.AttachmentId = attachmentId;
        }

        [DataMember]
        public Int32 AttachmentId { get; set; }

        public override String LogInfo()
        {
            var strBuilder = new StringBuilder(base.LogInfo());
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.AttachmentId), this.AttachmentId));
            return strBuilder.ToString();
        }
    }
}
