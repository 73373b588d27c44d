/*
 * Fetches software update packages. ForceServiceUpdate is always true, so FileGetter never reads a
 * local copy and always downloads through the type-specific GetStream. ProcessStream does nothing,
 * so the download's only effect is being saved at the locator path. CheckForUpdateCompatibility
 * decides whether moving from one version to another is allowed.
 */
using System;
using System.IO;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.FileManagement
{
    public class UpdateFileGetter : IFileGetter
    {
        public IStreamingInfo StreamInfo { get; }

        public WcfFileTransferRequest FileInfo { get; internal set; }

        /// <summary>
        /// Both versions must have exactly four dot-separated parts, but only the first three are
        /// parsed and compared. A null or non-numeric part throws, which the catch turns into
        /// ABORTED.
        /// </summary>
        public static ConditionInfo CheckForUpdateCompatibility(string oldVersion, string newVersion, IDisplayManagerBase info)
        {
            try
            {
                string[] aOld = oldVersion.Split('.');
                string[] aNew = newVersion.Split('.');
                if (aOld.Length != aNew.Length ||  (aOld.Length != 4))
                {
                    return new ConditionInfo(ConditionCodes.UPDATE_INCOMPATIBLE, ConditionLocations.UPDATE_INCOMPATIBLE, $"{oldVersion} => {newVersion}");
                }

                int majorOld = Int32.Parse(aOld[0]);
                int minorOld = Int32.Parse(aOld[1]);
                int buildOld = Int32.Parse(aOld[2]);

                int majorNew = Int32.Parse(aNew[0]);
                int minorNew = Int32.Parse(aNew[1]);
                int buildNew = Int32.Parse(aNew[2]);

                // Only a major downgrade is rejected here; with the same major, lower minor or
                // build numbers pass.
                if (majorOld > majorNew)
                {
                    return new ConditionInfo(ConditionCodes.DOWNGRADE_INCOMPATIBLE, ConditionLocations.DOWNGRADE_INCOMPATIBLE, $"{oldVersion} => {newVersion}\nCannot downgrade major version");
                }

                // unified app has a hard version cutoff for peripheral issues. this does not apply for lockerhub.
                if (info.ApplicationType == ApplicationTypes.LockerHub && info.GuiType != GuiTypes.LockerHub)
                {
                    // Only the new version is checked against 9.15.1. For example, 9.15.0 and
                    // 9.14.7 fail, while 9.15.1, 9.16.0 and 10.0.0 pass; any major below 9 fails.
                    bool withinRange = true;
                    if (majorNew == 9)
                    {
                        if (minorNew == 15)
                        {
                            if (buildNew < 1)
                            {
                                withinRange = false;
                            }
                        }
                        else if (minorNew < 15)
                        {
                            withinRange = false;
                        }
                    }
                    else if (majorNew < 9)
                    {
                        withinRange = false;
                    }

                    if (!withinRange)
                    {
                        return new ConditionInfo(ConditionCodes.DOWNGRADE_INCOMPATIBLE, ConditionLocations.MIN_FIRMWARE_VERSION, $"{oldVersion} => {newVersion}\nUnified app minimum supported version: 9.15.1.");
                    }
                }

                // Acceptance is the default ConditionCodes value with no details.
                return new ConditionInfo(default, ConditionLocations.UPDATE_INCOMPATIBLE);
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
                return new ConditionInfo(ConditionCodes.ABORTED, ConditionLocations.UPDATE_INCOMPATIBLE, $"{oldVersion} => {newVersion}");
            }

        }

        public bool ExtractFromZip { get; } = false;
        public bool ForceServiceUpdate { get; } = true;
        public bool LocalSaveOverride { get; } = false;

        public UpdateFileGetter(FileTypes type, IStreamingInfo streamInfo)
        {
            // Only types that pass IsValidSoftwareUpdateType can be constructed.
            if (!type.IsValidSoftwareUpdateType())
            {
                throw new NotSupportedException();
            }
            StreamInfo = streamInfo;
            FileInfo = new WcfFileTransferRequest { Type = type };
        }

        public void Execute()
        {
            Common.Log.Write($"Retrieving update file type {FileInfo.Type}");
            // The return value is ignored, since every run of this getter goes to the service.
            FileGetter.ExecuteGetter(this);
        }

        public Stream GetStream()
        {
            // Each package type maps to its own download call; a type that passed the constructor
            // but is not listed throws here.
            switch (FileInfo.Type)
            {
                case FileTypes.ToolUsageSoftwarePackage:
                    return StreamInfo.StreamInterface.DownloadAdminUpdate();
                case FileTypes.ToolUsageSoftwarePackageLocalUser:
                    return StreamInfo.StreamInterface.DownloadAdminUpdateLocalUser();
                case FileTypes.ToolUsageDeviceSoftwarePackage:
                    return StreamInfo.StreamInterface.DownloadDeviceUpdate();
                case FileTypes.ToolCribSoftwarePackage:
                    return StreamInfo.StreamInterface.DownloadToolCribUpdate();
                case FileTypes.KioskSoftwarePackage:
                    return StreamInfo.StreamInterface.DownloadKioskUpdate();
                case FileTypes.PortalSoftwarePackage:
                    return StreamInfo.StreamInterface.DownloadPortalUpdate();
                case FileTypes.KeylessEntrySoftwarePackage:
                    return StreamInfo.StreamInterface.DownloadKeylessEntryUpdate();
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Left empty, so the stream is only written to disk as-is, with ExtractFromZip false.
        /// </summary>
        public void ProcessStream(Stream theStream) { }

        public void Cleanup() { }
    }
}
