/*
 * Describes a request to transfer attachment data for one object, such as a tool, employee or
 * group, built on the shared file-transfer request. It fixes the transfer type to Attachment and
 * carries the object's kind, its id and a recycle-bin flag. Validate checks the object kind before
 * deferring to the base checks. The companion extension class maps an object kind to the
 * permission needed to edit its attachments.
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
    public class WcfAttachmentInfoTransferRequest : WcfFileTransferRequest
    {
        /// <summary>
        /// Master is an alias with the same value as MasterTool. Because both names share one
        /// underlying value, Master passes Validate and follows every MasterTool branch.
        /// </summary>
        public enum ObjectTypes { MasterTool, Employee, Tool, Location, Group, Certification, Device, Transaction, CarouselLocation, Master = MasterTool }

        /// <summary>
        /// Without a file name, the request targets "attachmentInfo.json".
        /// </summary>
        public WcfAttachmentInfoTransferRequest(ObjectTypes objectType, Int32 objectId, Boolean recycleBin = false) : this(objectType, objectId, "attachmentInfo.json", recycleBin) { }

        public WcfAttachmentInfoTransferRequest(ObjectTypes objectType, Int32 objectId, String fileName, Boolean recycleBin = false)
        {
            this.Type = FileTypes.Attachment;
            this.ObjectType = objectType;
            // The object id is stored in the base class's TypeIndex. ObjectType tells which kind
            // of object that index refers to.
            this.TypeIndex = objectId;
            this.FileName = fileName;
            this.RecycleBin = recycleBin;
        }

        private WcfAttachmentInfoTransferRequest()
        {

        }

        [DataMember]
        public ObjectTypes ObjectType { get; set; }

        [DataMember]
        public Boolean RecycleBin { get; set; }

        public override void Validate()
        {
            // Rejects values outside the enum, for example (ObjectTypes)42 arriving over the wire.
            // The check raises a ToolControlException with InvalidArgument before the base
            // validation runs.
            if (!Enum.IsDefined(typeof(ObjectTypes), this.ObjectType))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidArgument, ConditionLocations.WcfAttachmentInfoTransferRequest_Validate,
                    String.Format("Object type not defined: {0}", (int)this.ObjectType)));
            }
            base.Validate();
        }

        /// <summary>
        /// Extends the base log text with ObjectType only.
        /// </summary>
        public override String LogInfo()
        {
            var strBuilder = new StringBuilder(base.LogInfo());
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.ObjectType), this.ObjectType));
            return strBuilder.ToString();
        }
    }

    public static class WcfAttachmentInfoTransferRequestExtensions
    {
        /// <summary>
        /// Covers Employee, Group, MasterTool (and its alias Master) and Tool. Location throws
        /// NotSupportedException. Every other kind, such as Device or Certification, falls to the
        /// default and throws NotImplementedException, so callers must be ready for either
        /// exception.
        /// </summary>
        public static Permissions GetEditPermission(this WcfAttachmentInfoTransferRequest.ObjectTypes objectType)
        {
            switch(objectType)
            {
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Employee:
                    return Permissions.EmployeeInfoEdit;
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Group:
                    return Permissions.GroupInfoEdit;
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Location:
                    throw new NotSupportedException(objectType.ToString());
                case WcfAttachmentInfoTransferRequest.ObjectTypes.MasterTool:
                    return Permissions.MasterToolsEdit;
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Tool:
                    return Permissions.ToolCanEditInfo;
                default:
                    throw new NotImplementedException(objectType.ToString());
            }
        }
    }
}
