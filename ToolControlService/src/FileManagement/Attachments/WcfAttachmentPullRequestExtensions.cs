/*
 * Opens the stored file for an attachment pull request once the attachment is confirmed in the
 * object's attachment info file.
 */
using System.IO;
using System.Linq;
using System.ServiceModel;
using Common;
using ToolControlOperations.Attachments;
using ToolControlSystem;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using Enums = ToolControlSystem.Enums;

namespace ToolControlService.FileManagement.Attachments
{
	public static class WcfAttachmentPullRequestExtensions
	{
		public static Stream GetStream(this WcfAttachmentPullRequest request, FileTypesLocator locator)
		{
			// A null result means no attachment info file exists for this object type and index.
			ObjectAttachmentInfo attachmentsNeededForObject = ObjectAttachmentInfoExtensions.LoadFromFile(request.ObjectType, request.TypeIndex, false, false);
			if (attachmentsNeededForObject == null)
			{
				Common.Log.Write("Attachment Info file does not exist: " + request.LogInfo());
				ThrowFaultFileNotFound();
			}

			// Both the id and the exact, case-sensitive file name must match, otherwise the
			// attachment is treated as missing.
			WcfAttachmentFileInfo attachment =
				attachmentsNeededForObject.Attachments.FirstOrDefault(
					a => a.Id == request.AttachmentId && a.FileName.Equals(request.FileName));
			if (attachment == null)
			{
				ThrowFaultFileNotFound();
			}

			// The opened path comes from the locator, not from the matched attachment; the caller
			// owns the stream and must dispose it. FileShare.Read lets other readers open the file
			// but blocks writers.
			return File.Open(locator.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		private static void ThrowFaultFileNotFound()
		{
			// Always throws, which keeps the null checks above from falling through to a null
			// dereference.
			throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.FileDoesNotExist, Enums.ConditionLocations.AttachmentPullRequestGetStream));
		}
	}
}
