using System;
using System.IO;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.FileTransfer
{
    /// <summary>
    /// Gives the folder and file name of each file type. Files live under the program data folder,
    /// CommonApplicationData\ToolControl\&lt;application&gt; (or the override folder instead of
    /// CommonApplicationData\ToolControl); archive images and attachments live under the service's
    /// file server path when one is set. On the service, files sent by a device go in a folder named
    /// after its serial number.
    /// </summary>
    public class FileTypesLocator
    {
        /// <summary>
        /// Environment variable that names a folder to use instead of CommonApplicationData\ToolControl.
        /// </summary>
        public const string PROGRAM_DATA_OVERRIDE_VARIABLE = "TOOLCONTROL_PROGRAMDATA";

        private const string SERVICE_FOLDER = "Service";
        private const string DEVICE_FOLDER = "Device";

        private static string sApplicationFolder = SERVICE_FOLDER;
        private static string sFileServerPath;
        private static bool sIsDevice;

        public static string ProgramDataFolderOverride { get; } =
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(PROGRAM_DATA_OVERRIDE_VARIABLE)) ? null : Environment.GetEnvironmentVariable(PROGRAM_DATA_OVERRIDE_VARIABLE);

        private static string ProgramDataFolder =>
            Path.Combine(ProgramDataFolderOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ToolControl"), sApplicationFolder);

        /// <summary>
        /// Archive images and attachments go under the file server path, or the program data folder
        /// when none is set.
        /// </summary>
        private static string FileServerFolder => string.IsNullOrWhiteSpace(sFileServerPath) ? ProgramDataFolder : sFileServerPath;

        public static string TemporaryFileDir => Path.Combine(ProgramDataFolder, "Temp");

        public static void ConfigForDevice()
        {
            sApplicationFolder = DEVICE_FOLDER;
            sFileServerPath = null;
            sIsDevice = true;
        }

        /// <summary>
        /// A null application folder gives the service's own folder, the one the service
        /// preferences are read from.
        /// </summary>
        public static void ConfigForServiceOrServiceConfig(ServicePreferences preferences, bool createDirectory = false, string applicationFolder = null)
        {
            sApplicationFolder = applicationFolder ?? SERVICE_FOLDER;
            sFileServerPath = preferences?.FileServerPath;
            sIsDevice = false;
            if (createDirectory)
            {
                System.IO.Directory.CreateDirectory(ProgramDataFolder);
            }
        }

        public FileTypesLocator(FileTypes type, bool attemptUseOtherTypeInSameCategory = true)
            : this(new WcfFileTransferRequest { Type = type }, null, attemptUseOtherTypeInSameCategory)
        {
        }

        /// <summary>
        /// A path replaces the type's folder. With attemptUseOtherTypeInSameCategory, a file that
        /// does not exist is looked for as the other type of its category (employee images are
        /// stored as png or jpg) and that file is used when it exists.
        /// </summary>
        public FileTypesLocator(WcfFileTransferRequest request, string path = null, bool attemptUseOtherTypeInSameCategory = true)
        {
            Directory = path ?? GetDirectory(request);
            FileName = GetFileName(request);

            FileTypes? otherType = request.Type == FileTypes.EmployeeImage ? FileTypes.EmployeeImageJpg
                : request.Type == FileTypes.EmployeeImageJpg ? FileTypes.EmployeeImage : (FileTypes?)null;
            if (attemptUseOtherTypeInSameCategory && otherType.HasValue && !File.Exists(FullPath))
            {
                var other = new WcfFileTransferRequest { Type = otherType.Value, TypeIndex = request.TypeIndex, TimeStampTicks = request.TimeStampTicks, FileName = request.FileName };
                var otherName = GetFileName(other);
                if (File.Exists(Path.Combine(Directory, otherName)))
                {
                    FileName = otherName;
                }
            }
        }

        public string Directory { get; }

        /// <summary>
        /// Null for the types that name a folder only (logs, archive images, service join export).
        /// </summary>
        public string FileName { get; }

        public string FullPath => FileName == null ? Directory : Path.Combine(Directory, FileName);

        public void CreateDirectoryIfDoesNotExist()
        {
            if (!System.IO.Directory.Exists(Directory))
            {
                System.IO.Directory.CreateDirectory(Directory);
            }
        }

        private static string GetDirectory(WcfFileTransferRequest request)
        {
            FileTypes type = request.Type;
            if (request is WcfAttachmentInfoTransferRequest attachment)
            {
                string objectFolder = Path.Combine(FileServerFolder, "Attachments", attachment.ObjectType.ToString(), attachment.TypeIndex.ToString());
                return attachment.RecycleBin ? Path.Combine(objectFolder, "RecycleBin") : objectFolder;
            }
            if (type == FileTypes.ArchiveImage || type == FileTypes.DEVICE_ARCHIVE_IMAGES)
            {
                // Images are filed by the year, month and day in their name.
                string imageFolder = Path.Combine(FileServerFolder, "ArchiveImages");
                return request.FileName != null && ArchiveImageFileOps.GetDateFromArchiveImageFileName(request.FileName) != null
                    ? ArchiveImageFileOps.GetDirectoryPathFromFileName(request.FileName, imageFolder)
                    : imageFolder;
            }

            string folder;
            if (GetSingleFileName(type) != null)
            {
                folder = ProgramDataFolder;
            }
            else if (type == FileTypes.Log || type == FileTypes.ServiceLog || type == FileTypes.DeviceLog || type == FileTypes.Log_MiddleBootstrap)
            {
                folder = Path.Combine(ProgramDataFolder, "Logs");
            }
            else
            {
                folder = Path.Combine(ProgramDataFolder, type.ToString());
            }

            // The service keeps the files of each device apart.
            return !sIsDevice && !string.IsNullOrEmpty(request.SerialNumber) ? Path.Combine(folder, request.SerialNumber) : folder;
        }

        private static string GetFileName(WcfFileTransferRequest request)
        {
            FileTypes type = request.Type;
            if (request.FileName != null)
            {
                return request.FileName;
            }
            string singleFileName = GetSingleFileName(type);
            if (singleFileName != null)
            {
                return singleFileName;
            }
            if (type == FileTypes.Log_MiddleBootstrap)
            {
                return "MiddleBootstrap.log";
            }
            if (type == FileTypes.Log || type == FileTypes.ServiceLog || type == FileTypes.DeviceLog
                || type == FileTypes.ArchiveImage || type == FileTypes.DEVICE_ARCHIVE_IMAGES || type == FileTypes.ServiceJoinExport)
            {
                return null;
            }

            string extension = GetExtension(type);
            if (request.TimeStampTicks != 0)
            {
                // "<index>-<ticks>": a newer image of the same item replaces the older one.
                return $"{request.TypeIndex}-{request.TimeStampTicks}{extension}";
            }
            if (request.StartTime.HasValue)
            {
                return $"{request.StartTime.Value.Ticks}{extension}";
            }
            return (request.TypeIndex != 0 ? request.TypeIndex.ToString() : type.ToString()) + extension;
        }

        /// <summary>
        /// Types that are one file in the program data folder itself.
        /// </summary>
        private static string GetSingleFileName(FileTypes type)
        {
            if (type == FileTypes.ServicePreferences) return "ServicePreferences.xml";
            if (type == FileTypes.LicFile || type == FileTypes.License) return "License.xml";
            if (type == FileTypes.Rsa) return "Rsa.xml";
            if (type == FileTypes.RsaOld) return "RsaOld.xml";
            if (type == FileTypes.RsaPublic) return "RsaPublic.xml";
            if (type == FileTypes.Eula) return "Eula.txt";
            if (type == FileTypes.DeviceRecoveryInfo) return "DeviceRecoveryInfo.xml";
            if (type == FileTypes.ConfigOverrideFile) return "ConfigOverride.xml";
            if (type == FileTypes.ServiceAccessBackup) return "ServiceAccessBackup.txt";
            if (type == FileTypes.SAVED_REGISTRATION_INFO) return "Registration.dat";
            return null;
        }

        private static string GetExtension(FileTypes type)
        {
            if (type == FileTypes.DEVICE_DRAWER_CONTENTS || type == FileTypes.DEVICE_PARAMETERS || type == FileTypes.PocketSignature) return ".json";
            if (type == FileTypes.EmployeeImage || type == FileTypes.EmployeeSignature) return ".png";
            if (type == FileTypes.EmployeeImageJpg) return ".jpg";
            return string.Empty;
        }
    }
}
