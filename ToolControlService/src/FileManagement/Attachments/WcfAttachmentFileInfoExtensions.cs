using System;
using Common;
using ToolControlSystem;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.FileChange;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using Enums = ToolControlSystem.Enums;

namespace ToolControlService.FileManagement.Attachments
{
	public static class WcfAttachmentFileInfoExtensions
	{
		/// <summary>
		/// Returns an event log that represents what is changing with an ObjectAttachmentInfo file.
		/// </summary>
		/// <param name="attachmentInfo">The file info for the attachment info file.</param>
		/// <param name="isDeleting">When true, the change event for an attachment being removed from the object should be created.</param>
		/// <param name="objectType">The type of this attachment's owner.</param>
		/// <param name="objectId">The id of this attachment's owner object.</param>
		/// <param name="requesterId">The employee id of the person that is deleting or uploading this file.</param>
		/// <returns>The event log data object associated with this attachment.</returns>
		public static WcfEventLog ChangeLogger(this WcfAttachmentFileInfo attachmentInfo, bool isDeleting,
			WcfAttachmentInfoTransferRequest.ObjectTypes objectType,
			int objectId, int requesterId)
		{
			// FileName wins when set; otherwise the link's original text names the attachment, so
			// link-only attachments still get a readable name in the log.
			string attachmentName = attachmentInfo.FileName ?? attachmentInfo.FileLink.OriginalString;
			// Each owner type puts objectId in a different slot of CreateAttachmentLog, so the id
			// is logged against the right kind of owner.
			switch (objectType)
			{
				// Only certifications use the certification data type and the root location; the
				// other owners log as a plain attachment.
				case WcfAttachmentInfoTransferRequest.ObjectTypes.Certification:
					return AttachmentLogBuilder.CreateAttachmentLog(isDeleting, requesterId,
						null, null, null,
						Enums.EventLogDataTypes.CertificationAttachment, objectId, attachmentName,
						EventLog.ROOT_LOCATION_ID, null);
				case WcfAttachmentInfoTransferRequest.ObjectTypes.Device:
					return AttachmentLogBuilder.CreateAttachmentLog(isDeleting, requesterId,
						null, objectId, null,
						Enums.EventLogDataTypes.Attachment, null, attachmentName,
						null, null);
				case WcfAttachmentInfoTransferRequest.ObjectTypes.Employee:
					return AttachmentLogBuilder.CreateAttachmentLog(isDeleting, requesterId,
						objectId, null, null,
						Enums.EventLogDataTypes.Attachment, null, attachmentName,
						null, null);
				case WcfAttachmentInfoTransferRequest.ObjectTypes.Transaction:
					return AttachmentLogBuilder.CreateAttachmentLog(isDeleting, requesterId,
						null, null, objectId,
						Enums.EventLogDataTypes.Attachment, null, attachmentName,
						null, null);
				// Carousel locations pass objectId in the location slot rather than in an owner id
				// slot.
				case WcfAttachmentInfoTransferRequest.ObjectTypes.CarouselLocation:
					return AttachmentLogBuilder.CreateAttachmentLog(isDeleting, requesterId,
					null, null, null,
					Enums.EventLogDataTypes.Attachment, null, attachmentName,
					objectId, null);
				// A new owner type must get its own case here, or every change log for it throws.
				default:
					throw new NotImplementedException(objectType.ToString());
			}
		}
	}
}
