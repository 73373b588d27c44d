/*
 * Turns a download request into a readable stream chosen by file type. Most types open the file
 * that FileTypesLocator points to. Attachments, the license, logs, reports and encrypted files
 * each get their own source or packaging. Types that can't be downloaded raise ArgumentException,
 * and unlisted ones NotImplementedException. The returned stream is open and left for the caller
 * to dispose.
 */
using System.IO;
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
using ToolControlService.FileManagement.Attachments;


namespace ToolControlService.FileManagement
{
    public static class FileGetterFactory
    {
        /// <summary>
        /// Retrieves a file stream and wraps the stream in stream
        /// </summary>
        public static Stream GetFileStream(WcfFileTransferRequest fileInfo, ServicePreferences servicePreferences)
        {
            // The request is validated before any path is derived from it.
            fileInfo.Validate();

            var path = new FileTypesLocator(fileInfo);

            switch (fileInfo.Type)
            {
                case FileTypes.Group:
                case FileTypes.Tool:
                case FileTypes.Picture:
                case FileTypes.Session:
                case FileTypes.ItemProperties:
                case FileTypes.Operator:
                case FileTypes.MasterTool:
                case FileTypes.JobFoamOrder:
                case FileTypes.JobMappingFoam:
                case FileTypes.JobSettingsFoam:
                case FileTypes.ScreenDesigns:
                case FileTypes.JobSettings:
                case FileTypes.Jaws:
                case FileTypes.DbBackup:
                case FileTypes.DialogColumns:
                case FileTypes.Pocket:
                case FileTypes.PocketSilhouette:
                case FileTypes.PocketSilhouetteColor:
                case FileTypes.Location:
                case FileTypes.Job:
                case FileTypes.WorkflowForm:
                case FileTypes.LanguageKeyList:
                case FileTypes.LoginCycleThresholdCount:
                case FileTypes.JobMappingTool:
                case FileTypes.WorkflowElement:
                case FileTypes.ToolHolder:
                case FileTypes.CustomLabel:
                case FileTypes.ScheduledReport:
                case FileTypes.CutData:
                case FileTypes.DEVICE_PARAMETERS:
                case FileTypes.AdminUpdate:
                case FileTypes.AdminUpdateLocalUser:
                case FileTypes.DeviceUpdate:
                case FileTypes.ToolCribUpdate:
                case FileTypes.KioskUpdate:
                case FileTypes.PortalUpdate:
                case FileTypes.KeylessEntryUpdate:
                    // Opens read-only with FileShare.Read, so other readers can open the file at
                    // the same time while writers are blocked until this stream is closed.
                    return File.Open(path.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                case FileTypes.Attachment:
                    // A null preferences object leaves attachments enabled; only an explicit true
                    // refuses the download.
                    if (servicePreferences?.DisableAttachments == true)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.AttachmentsDisabled,
                            ConditionLocations.PocketSilhouetteViewModels));
                    }

                    // The as cast gives null for any request that is not a
                    // WcfAttachmentPullRequest.
                    return (fileInfo as WcfAttachmentPullRequest).GetStream(path);
                case FileTypes.License:

                    // The license is not read from the located path; the current license object is
                    // serialized to XML in memory.
                    var licenseInfo = LicenseValidator.GetCurrent(true);

                    if (licenseInfo == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFound,
                            ConditionLocations.LicenseModels));
                    }

                    var xmlSerializer = new System.Xml.Serialization.XmlSerializer(licenseInfo.GetType());

                    var stream = new MemoryStream();

                    xmlSerializer.Serialize(stream, licenseInfo);

                    // Serializing leaves the position at the end, so it is rewound to 0; without
                    // this the caller would read nothing.
                    stream.Seek(0, SeekOrigin.Begin);

                    return stream;

                case FileTypes.Log:
                    // Every log file in the request's StartTime to EndTime range is zipped into
                    // one stream by its full path.
                    return StreamSaving.ZipFilesIntoStream(Common.Log.GetRangeOfLogs(fileInfo.StartTime, fileInfo.EndTime)
                        .Select(lp => lp.FullName));

                case FileTypes.FoamExtractResult:
                case FileTypes.MappingToolFile:
                case FileTypes.CustomReport:
                case FileTypes.PerformanceReport:
                    // These types are sent as a one-entry zip of the located file rather than as
                    // the raw file.
                    return StreamSaving.ZipFilesIntoStream(new[] { path.FullPath });

                case FileTypes.EncryptedPublicKey:
                case FileTypes.SAVED_REGISTRATION_INFO:
                    // These are read through ServiceKeyManager instead of being opened directly.
                    return ServiceKeyManager.LoadEncryptedFile(path.FullPath);

                case FileTypes.ServicePreferences:
                case FileTypes.PocketSignature:
                case FileTypes.SignatureFile:
                case FileTypes.WorkflowLogPage:
                case FileTypes.Machine:
                case FileTypes.MachineType:
                    throw new ArgumentException("Unsupported file type");

                default:
                    throw new NotImplementedException();
            }
        }
    }
}
