/*
 * Fills a session's FilesAvailable with the listed session file types whose file exists on disk.
 * The path comes from FileTypesLocator using the session ID, serial number and type. With one
 * listed type, the result has zero or one element.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

namespace ToolControlService.FileManagement
{
    public static class SessionFilesExtensionMethods
    {
        private static readonly List<FileTypes> mSessionFileTypes = new List<FileTypes>
        {
            FileTypes.EncryptedPublicKey,
        };

        public static void LoadAvailableFiles(this WcfSession session)
        {
            session.FilesAvailable = mSessionFileTypes.Where(ft => FileExists(session, ft)).ToArray();
        }

        private static bool FileExists(WcfSession session, FileTypes fileType)
        {
            return File.Exists((new FileTypesLocator(
                new WcfFileTransferRequest
                {
                    TypeIndex = session.SessionID,
                    SerialNumber = session.SerialNumber,
                    Type = fileType
                })).FullPath);
        }
    }
}
