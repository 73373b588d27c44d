using System.Collections.Generic;
using System.IO;
using Common;
using ToolControlOperations.Attachments;
using ToolControlSystem;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Enums = ToolControlSystem.Enums;

namespace ToolControlService.FileManagement.Attachments
{
	public static class WcfAttachmentPushRequestExtensions
	{
		/// <summary>
		/// Called before uploading the file to ensure that the file does not already exist.
		/// </summary>
		/// <exception cref="ToolControlException">Thrown if the file name in the given file info
		/// exists in the destination directory.</exception>
		public static void ReceiverPrehook(this WcfAttachmentPushRequest xfrRequest, FileTransferInfo fileInfo)
		{
			// An existing file with the same name blocks the upload instead of being overwritten.
			if (File.Exists(Path.Combine(fileInfo.FileDirectoryPath, fileInfo.FileName)))
			{
				throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.ItemExists, Enums.ConditionLocations.FileReceiverPreHook));
			}
		}

		/// <summary>
		/// Adds the uploaded file to the object's attachment info and reports one upload event, not
		/// a deletion, for the uploader.
		/// </summary>
		public static void UpdateAttachmentInfoFile(this WcfAttachmentPushRequest xfrRequest, IReportEventLog eventLogInterface)
		{
			WcfAttachmentFileInfo updatedAttachment = ObjectAttachmentInfoExtensions.AddAttachment(
				xfrRequest.ObjectType, xfrRequest.TypeIndex, new WcfAttachmentFileInfo(-1, xfrRequest.DisplayName,
					xfrRequest.Description, xfrRequest.UploadedByEmployeeId, new FileInfo(xfrRequest.FileName), null));
			eventLogInterface.ReportEventLogs(new List<WcfEventLog>{ updatedAttachment.ChangeLogger(false, xfrRequest.ObjectType,
				xfrRequest.TypeIndex, xfrRequest.UploadedByEmployeeId)});
		}
	}
}
