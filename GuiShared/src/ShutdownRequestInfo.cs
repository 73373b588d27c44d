/*
 * Carries a request to shut down as read-only data, as published with ShutdownRequestEvent. Both
 * public constructors forward to one private constructor. The first takes any mode and leaves the
 * software-update fields null. The second fixes the mode to UpdateFromSoftwareUpdates, requires a
 * version and file type, and always sets DoNotWaitForLogout to false. LogInfo formats the request
 * into one line for logs.
 */
#nullable enable
using System;
using ToolControlSystem.Enums;

namespace GuiShared
{
    public class ShutdownRequestInfo
    {
        public ShutdownTypes ShutdownMode { get; }

        public string? SoftwareUpdateVersion { get; }

        public FileTypes? SoftwareUpdateFileType { get; }

        public string SourceName { get; } // for tracking purposes

        public bool DoNotWaitForLogout { get; }

        /// <summary>
        /// The callback is optional and stays null unless the creator passes one.
        /// </summary>
        public Action? ShutdownCompleteCallback { get; }

        public ShutdownRequestInfo(ShutdownTypes mode, string sourceName, bool doNotWaitForLogout = false, Action? shutdownCompleteCallback = null)
            : this(mode, sourceName, null, null, doNotWaitForLogout, shutdownCompleteCallback)
        { /** separate ctor for temporary interface compatibiltiy **/ }

        public ShutdownRequestInfo(string sourceName, string softwareUpdateVersion, FileTypes updateFileType, Action? shutdownCompleteCallback = null)
            : this(ShutdownTypes.UpdateFromSoftwareUpdates, sourceName, softwareUpdateVersion, updateFileType, false, shutdownCompleteCallback)
        { /** separate ctor for temporary interface compatibiltiy **/ }

        private ShutdownRequestInfo(ShutdownTypes mode, string sourceName, string? softwareUpdateVersion, FileTypes? updateFileType, bool doNotWaitForLogout, Action? shutdownCompleteCallback)
        {
            ShutdownMode = mode;
            SourceName = sourceName; // for tracking purposes
            SoftwareUpdateVersion = softwareUpdateVersion;
            DoNotWaitForLogout = doNotWaitForLogout;
            ShutdownCompleteCallback = shutdownCompleteCallback;
            SoftwareUpdateFileType = updateFileType;
        }

        public string LogInfo()
        {
            // A null version prints as empty, e.g. mode Scheduled from ScheduledRebootMonitor
            // gives "Shutdown request Scheduled from ScheduledRebootMonitor, ,
            // DoNotWaitForLogout=False"; the file type and callback are not included.
            return $"Shutdown request {ShutdownMode} from {SourceName}, {SoftwareUpdateVersion ?? string.Empty}, " +
                $"{nameof(DoNotWaitForLogout)}={DoNotWaitForLogout}";
        }
    }
}
