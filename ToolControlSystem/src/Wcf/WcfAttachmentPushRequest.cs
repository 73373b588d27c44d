/*
 * Carries an upload of a new attachment for an object. It adds a display name, a description and
 * the uploading employee's id to the attachment-info request, always with RecycleBin false.
 * LogInfo appends those fields after the base text.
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
    public class WcfAttachmentPushRequest : WcfAttachmentInfoTransferRequest
    {
        /// <summary>
        /// The file name goes to the base request. The display name and description are the
        /// user-facing metadata stored alongside the upload.
        /// </summary>
        public WcfAttachmentPushRequest(ObjectTypes objectType, Int32 objectId, string displayName, string description, Int32 uploadedByEmployeeId, string fileName) : base(objectType, objectId, fileName, false)
        {
            this.DisplayName = displayName;
            this.Description = description;
            this.UploadedByEmployeeId = uploadedByEmployeeId;
        }

        [DataMember]
        public String DisplayName { get; set; }

        [DataMember]
        public String Description { get; set; }

        [DataMember]
        public Int32 UploadedByEmployeeId { get; set; }

        public override String LogInfo()
        {
            var strBuilder = new StringBuilder(base.LogInfo());
            strBuilder.Append("DisplayName = " + this.DisplayName + "; ");
            strBuilder.Append("Description = " + this.Description + "; ");
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.UploadedByEmployeeId), this.UploadedByEmployeeId));
            return strBuilder.ToString();
        }
    }
}
