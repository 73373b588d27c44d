/*
 * Pairs an object's id and type with the attachment file records that belong to it, in a
 * serializable holder whose list starts empty.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.Attachments
{
    [Serializable]
    public class ObjectAttachmentInfo
    {
        public int Id { get; }
        public WcfAttachmentInfoTransferRequest.ObjectTypes ObjectType { get; }

        public ObjectAttachmentInfo(int id, WcfAttachmentInfoTransferRequest.ObjectTypes objectType)
        {
            Id = id;
            ObjectType = objectType;
            Attachments = new List<WcfAttachmentFileInfo>();
        }

        /// <summary>
        /// Only the reference is read-only; callers add entries to the list itself.
        /// </summary>
        public List<WcfAttachmentFileInfo> Attachments { get; }
    }
}
