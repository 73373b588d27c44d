/*
 * Keeps each object's attachment index as a JSON file placed by FileTypesLocator, with a second
 * index for the recycle bin. WriteToFile copies the current index to a ".bak" file before it
 * overwrites it. LoadFromFile falls back to that copy when the primary file is missing or
 * unreadable, and puts the copy back in place. AddAttachment and DeleteAttachment each load the
 * index, change it and write it back; a delete also moves an uploaded file into the recycle bin
 * and records it in the recycle-bin index.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using Common;
using Database.Getters;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using ToolControlSystem.Interfaces;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlOperations.Attachments;

namespace ToolControlService.FileManagement.Attachments
{
    public static class ObjectAttachmentInfoExtensions
    {
        /// <summary>
        /// Serializes the whole index with Json.NET and replaces the file's contents; recycleBin
        /// selects the recycle-bin index instead of the live one.
        /// </summary>
        public static void WriteToFile(this ObjectAttachmentInfo attachmentInfo, bool recycleBin = false)
        {
            var path = GetLocator(attachmentInfo, recycleBin);

            path.CreateDirectoryIfDoesNotExist();

            // Only an index that already exists is backed up, so ".bak" holds the version from
            // before this write; a failed copy is logged and the write still goes ahead.
            if (File.Exists(path.FullPath))
            {
                try
                {
                    File.Copy(path.FullPath, GetBackupFilePath(path.FullPath), true);
                }
                catch (Exception ex)
                {
                    Log.Write(Log.Type.ERROR, $@"Failed to make backup ... ignoring: {ex}");
                }
            }
            
            File.WriteAllText(path.FullPath, JsonConvert.SerializeObject(attachmentInfo));
        }

        private static FileTypesLocator GetLocator(this ObjectAttachmentInfo attachmentInfo, bool recycleBin = false)
        {
            return new FileTypesLocator( new WcfAttachmentInfoTransferRequest(attachmentInfo.ObjectType, attachmentInfo.Id, recycleBin));
        }

        /// <summary>
        /// Tries the primary file, then its ".bak" copy. With neither present it returns a new
        /// empty index when createIfNull is set and null otherwise. Failures other than
        /// ToolControlException come out as a FileNotFound condition.
        /// </summary>
        public static ObjectAttachmentInfo LoadFromFile(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId,
            bool recycleBin = false, bool createIfNull = false)
        {
            // Returns null for a missing file; a file that fails to parse throws instead, and the
            // caller then tries the backup.
            ObjectAttachmentInfo Load(string fullPath)
            {
                if (File.Exists(fullPath))
                {
                    return JsonConvert.DeserializeObject<ObjectAttachmentInfo>(File.ReadAllText(fullPath));
                }

                return null;
            }
            
            var sourcePath = new FileTypesLocator(new WcfAttachmentInfoTransferRequest(objectType, objectId, recycleBin)).FullPath;

            try
            {
                var jo = Load(sourcePath);

                if (jo != null)
                {
                    return jo;
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.ERROR, $@"Failed to load info ... trying backup: {ex}");
            }

            try
            {
                var bjo = Load(GetBackupFilePath(sourcePath));

                if (bjo != null)
                {
                    Log.Write(Log.Type.ERROR, $@"File not found ... loaded from backup");
                    try
                    {
                        // A primary file that exists here failed to load, so it is renamed with a
                        // UTC-ticks suffix rather than lost; the backup can then be copied onto
                        // the freed name, which File.Copy without overwrite needs.
                        if (File.Exists(sourcePath))
                        {
                            File.Move(sourcePath,
                                sourcePath + $".{DateTime.UtcNow.Ticks}");
                        }

                        File.Copy(GetBackupFilePath(sourcePath), sourcePath);
                    }
                    catch
                    {
                        Log.Write(Log.Type.ERROR, $@"Failed to restore primary file ... time to give up");
                        // The rethrown exception reaches the general handler below and becomes
                        // FileNotFound, unless it is a ToolControlException.
                        throw;
                    }
                    return bjo;
                }

                // Takes the part of the path before its first "Attachments"; if that directory is
                // absent, SyncFailed is raised instead of returning an empty or null index.
                if (!Directory.Exists(sourcePath.Split(new[] {"Attachments"}, StringSplitOptions.None)[0]))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.SyncFailed, ConditionLocations.AttachmentsModel));
                }

                if (createIfNull)
                {
                    return new ObjectAttachmentInfo(objectId, objectType);
                }

                return null;
            }
            catch (ToolControlException)
            {
                // Conditions raised above pass out unchanged instead of being rewrapped as
                // FileNotFound.
                throw;
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.ERROR, $@"Failed to load backup: {ex}");

                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFound,
                    ConditionLocations.AttachmentsModel));
            }
        }

        private static string GetBackupFilePath(string filePath)
        {
            return filePath + ".bak";
        }

        /// <summary>
        /// Returns null when the object exists and is active. Otherwise it returns one error:
        /// NotImplemented for a type with no getter, ForeignKeyNotFound when the lookup gives null,
        /// or IsDeactivated.
        /// </summary>
        public static List<ValidationError> ValidateAttachment(
            DbConnection dbConnection, WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId,
            WcfAttachmentFileInfo attachmentFileInfo, IUserDefinedFieldCacheProvider udfCache)
        {
            Func<(DbConnection, IUserDefinedFieldCacheProvider, int), IActiveObject> objectGetter;

            try
            {
                objectGetter = objectType.ObjectGetter();
            }
            catch (NotImplementedException)
            {
                return new List<ValidationError>
                {
                    new ValidationError(objectId, ValidationErrorTypes.NotImplemented,
                        FieldTypes.AttachmentObjectType, objectType.ToString(), "Not Implemented")
                };
            }

            var obj = objectGetter((dbConnection, udfCache, objectId));

            if (obj == null)
            {
                return new List<ValidationError>
                {
                    new ValidationError(objectId, ValidationErrorTypes.ForeignKeyNotFound, FieldTypes.ObjectId,
                        $@"{objectType}({objectId})")
                };
            }

            if (obj.Deactivated)
            {
                return new List<ValidationError>
                {
                    new ValidationError(objectId, ValidationErrorTypes.IsDeactivated, FieldTypes.ObjectId,
                        $@"{objectType}({objectId})", "Object is deactivated")
                };
            }

            return null;
        }

        /// <summary>
        /// Maps an object type to a function that builds a getter on the connection and fetches
        /// tuple item 3 by primary key; only Master also passes the field cache. An unlisted type
        /// throws when the getter is requested, not when it is called.
        /// </summary>
        internal static Func<(DbConnection, IUserDefinedFieldCacheProvider, int), IActiveObject> ObjectGetter(this
            WcfAttachmentInfoTransferRequest.ObjectTypes objectType)
        {
            switch (objectType)
            {
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Employee:
                    return x => new WcfEmployeeGetter(x.Item1).GetByPrimaryKey(x.Item3);
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Group:
                    return x => new WcfGroupGetter(x.Item1).GetByPrimaryKey(x.Item3);
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Location:
                    return x => new WcfLocationGetter(x.Item1).GetByPrimaryKey(x.Item3);
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Master:
                    return x => new WcfMasterToolGetter(x.Item1, x.Item2).GetByPrimaryKey(x.Item3);
                case WcfAttachmentInfoTransferRequest.ObjectTypes.Tool:
                    return x => new WcfToolGetter(x.Item1).GetByPrimaryKey(x.Item3);
                default:
                    throw new NotImplementedException(objectType.ToString());
            }
        }

        public static WcfAttachmentFileInfo AddAttachment(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId,
            WcfAttachmentFileInfo attachmentFileInfo)
        {
            // With createIfNull set, a first attachment starts a fresh index instead of getting
            // null.
            var objectAttachmentInfo = LoadFromFile(objectType, objectId, false, true);

            // The new Id is one above the highest existing Id, or 0 for an empty index. For Ids 0,
            // 2 and 5 it becomes 6, and gaps left by deletions are not reused.
            attachmentFileInfo.Id = objectAttachmentInfo.Attachments.Select(a => a.Id).DefaultIfEmpty(-1)
                .Max() + 1;

            objectAttachmentInfo.Attachments.Add(attachmentFileInfo);

            WriteToFile(objectAttachmentInfo);

            return attachmentFileInfo;
        }

        public static void DeleteAttachment(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId,
            WcfAttachmentFileInfo attachmentInfo, int requesterId, IReportEventLog eventLogInterface)
        {
            // Without createIfNull a missing index gives null, the null-conditional lookups leave
            // item null, and the result is "Not in index".
            var objectAttachmentInfo = LoadFromFile(objectType, objectId);

            bool isLink = attachmentInfo.FileLink != null;

            // Links match on Id and the link's original string; files match on Id and file name,
            // both compared case-sensitively.
            var item = isLink
                ? objectAttachmentInfo?.Attachments.FirstOrDefault(a =>
                    a.Id == attachmentInfo.Id && attachmentInfo.FileLink.OriginalString.Equals(a.FileLink.OriginalString))
                : objectAttachmentInfo?.Attachments.FirstOrDefault(a =>
                    a.Id == attachmentInfo.Id && a.FileName.Equals(attachmentInfo.FileName));

            if (item == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFound,
                    ConditionLocations.AttachmentsModel, "Not in index"));
            }

            // The event is reported before the index changes, so if reporting throws, the index is
            // left as it was.
            eventLogInterface.ReportEventLogs(new List<WcfEventLog>{item.ChangeLogger(true, objectType, objectId, requesterId)});

            objectAttachmentInfo.Attachments.Remove(item);

            WriteToFile(objectAttachmentInfo);

            if (!isLink)
            {
                var currentLocation = new FileTypesLocator(new WcfAttachmentInfoTransferRequest(objectType, objectId, item.FileName, false));
                
                // By this point the index has already been rewritten without the entry, so this
                // exception leaves the entry gone from the index.
                if (!File.Exists(currentLocation.FullPath))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFound,
                        ConditionLocations.AttachmentsModel, "Not in directory"));
                }

                // Prefixing the DateUploaded ticks keeps files that share a name but have
                // different upload times apart in the recycle bin.
                var recycleBin = new FileTypesLocator(new WcfAttachmentInfoTransferRequest(objectType, objectId,
                    $@"{item.DateUploaded.Ticks}-{item.FileName}", true));

                recycleBin.CreateDirectoryIfDoesNotExist();

                File.Move(currentLocation.FullPath, recycleBin.FullPath);

                // createIfNull builds the recycle-bin index on first use; the moved entry keeps
                // its live Id.
                var recycleInfo = LoadFromFile(objectType, objectId, true, true);

                recycleInfo.Attachments.Add(item);

                WriteToFile(recycleInfo, true);
            }
        }
    }

}
