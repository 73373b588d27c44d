/*
 * Picks how an upload is received based on its file type, returning a FileReceiver that saves to
 * the path FileTypesLocator gives and carries that type's hooks. Image uploads share one static
 * semaphore that lets four run at a time, and they are size-checked afterwards. Foam files move
 * any earlier copy aside, and custom sound zips may hold only .wav files. Attachment uploads use
 * the push request's own hook.
 */
using Common;
using Database.Getters;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.SerializationHelpers;
using ToolControlSystem.Wcf;
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Log = Common.Log;
using ToolControlService.FileManagement.Attachments;

namespace ToolControlService.FileManagement
{
    public static class FileReceiverFactory
    {
        /// <summary>
        /// Four initial and four maximum permits: at most four image uploads hold one at once, and
        /// each Release must match an earlier WaitOne.
        /// </summary>
        private static readonly Semaphore mImageSemaphore = new Semaphore(4, 4);

        /// <summary>
        /// Builds the receiver that saves an upload where FileTypesLocator places its type, with the
        /// checks that type needs around the save.
        /// </summary>
        public static FileReceiver FileReceiverCreate(WcfFileTransferRequest request, ServicePreferences servicePreferences)
        {
            request.Validate();

            var path = new FileTypesLocator(request, null, false);

            switch (request.Type)
            {
                case FileTypes.EmployeeImage:
                case FileTypes.EmployeeImageJpg:
                case FileTypes.ToolImages:
                case FileTypes.ProfileImages:
                    // The permit taken by AcquireImageSemaphore is given back in the finally
                    // block, so it is returned even when the size check throws.
                    return new FileReceiver(new FileTransferInfo(path.FileName, path.Directory), AcquireImageSemaphore,
                        (fileInfo, data) =>
                        {
                            try
                            {
                                ValidateImageSize(request, fileInfo, data);
                            }
                            finally
                            {
                                ReleaseImageSemaphore(fileInfo, data);
                            }
                        });
                case FileTypes.JobFoamOrder:
                case FileTypes.JobMappingFoam:
                case FileTypes.JobSettingsFoam:
                    return new FileReceiver(new FileTransferInfo(path.FileName, path.Directory), BackupExistingFoamFile);
                case FileTypes.UploadCustomSound:
                    // The zip hook rejects the whole upload if any entry is not a .wav file.
                    return new FileReceiver(new FileTransferInfo(path.FileName, path.Directory, true), zipValidateHook: SoundFileCustomZipValidate);
                case FileTypes.UploadAttachment:
                    // Null preferences leave attachments enabled; only an explicit true refuses
                    // the upload.
                    if (servicePreferences?.DisableAttachments == true)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.AttachmentsDisabled,
                            ConditionLocations.PocketSilhouetteViewModels));
                    }
                    // The request must be a WcfAttachmentPushRequest; an existing file is refused.
                    var pushRequest = (WcfAttachmentPushRequest)request;
                    return new FileReceiver(new FileTransferInfo(path.FileName, path.Directory), pushRequest.ReceiverPrehook);
                default:
                    return new FileReceiver(new FileTransferInfo(path.FileName, path.Directory));
            }
        }

        /// <summary>
        /// Uses the stream's Position as the number of bytes received, so it depends on the stream
        /// being left at the end of the data.
        /// </summary>
        private static void ValidateImageSize(WcfFileTransferRequest request, FileTransferInfo fileInfo, Stream data)
        {
            var path = Path.Combine(fileInfo.FileDirectoryPath, fileInfo.FileName);

            const int maxImageSize = 4095548;   //Must also be changed on C# Client SideFile.cs

            // For example, a Position of 5,000,000 exceeds 4,095,548, so the saved file is deleted
            // and a TooLong error carrying "5000000" is thrown. A failed delete is only logged,
            // and the error is still thrown.
            if (data.Position > maxImageSize)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch(Exception ex)
                {
                    Log.Write(Log.Type.ERROR, $@"ValidateImageSize() Failed to delete too large image: {ex}");
                }

                var error = new ValidationError(request.ID, ValidationErrorTypes.TooLong, FieldTypes.Image,
                    data.Position.ToString(), "Image size must be less than 4 MB");

                throw new ToolControlValidationException(ConditionLocations.ImagesModel, new List<ValidationError>{ error });
            }
        }

        private static void AcquireImageSemaphore(FileTransferInfo fileInfo)
        {
            // Waits up to 300,000 ms, which is five minutes, for one of the four permits before
            // giving up.
            if (!mImageSemaphore.WaitOne(300000))
            {
                throw new TimeoutException("Gave up waiting for semaphore");
            }
        }

        private static void ReleaseImageSemaphore(FileTransferInfo fileInfo, Stream data)
        {
            mImageSemaphore.Release();
        }

        /// <summary>
        /// Renames an existing file to its path plus the current UTC ticks, so the incoming upload
        /// does not overwrite it and each earlier version is kept.
        /// </summary>
        private static void BackupExistingFoamFile(FileTransferInfo fileInfo)
        {
            var path = Path.Combine(fileInfo.FileDirectoryPath, fileInfo.FileName);

            if (File.Exists(path))
            {
                var backupPath = $@"{path}.{DateTime.UtcNow.Ticks}";
                File.Move(path, backupPath);
            }
        }

        private static void SoundFileCustomZipValidate(IEnumerable<string> fileNames)
        {
            // The extension check ignores case, so "a.WAV" passes, while "a.wav" together with
            // "b.mp3" fails the whole zip; an empty list passes.
            if (fileNames.Any(fn => !Path.GetExtension(fn).Equals(".wav", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Zip contains invalid files");
            }
        }
    }
}
