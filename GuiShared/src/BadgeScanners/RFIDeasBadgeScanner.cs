using Common;
using Common.Timers;
using Common.EventAggregator.Events;
using Database.ChangeLogging;
using GuiShared.GuiUpdaters;
using GuiShared.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

// This class controls the entire lifecycle of the card reader.
//  -- Connecting to the reader
//  -- Continuously monitor for incoming data from reader hardware
//  -- Process incoming data and handle any card formatting requirements
//  -- Publish incoming badge data

namespace GuiShared.BadgeScanners
{
    public class RFIDeasBadgeScanner : IDisposable
    {
        // GuiInfo provides everything we need to use EventAggregator, so we don't have to care about dependencies ourselves.
        private readonly IDisplayManagerBase mInfo;

        // The BadgeFormatter maps the card data to a String when custom badge formatting is in use.  When it is NULL the badge
        // data is returned as raw hex.
        private BadgeFormatter mBadgeFormatter;

        // mBadgeFormatInfo is the object that captures our default settings for handing the card reader.  It is initialized to
        // how we want to use the reader and can be changed dynamically when the ServiceParametersUpdateEvent is received.
        private WcfBadgeScannerFormat mBadgeFormatInfo;

        // mHardwareInterface is the main parent class that provides access to the console card reader.  It's main role is to
        // deliver a stream of bits and report card reader status to us via DLL calls.  Library calls are not thread-safe so
        // anyone utilizing this card reader has to take care to prevent concurrent API calls to this library.
        private IRFIdeasHw mHardwareInterface;

        // The PollingTimer controls how often we check the incoming bit stream for a new badge.  Do not attempt to lock any locks
        // inside of a .Stop() or .Start() on a timer - doing so can lead to deadlocks.  Instead make sure to take any necessary
        // locks before calling these methods.
        private OneShotTimer mReaderPollingTimer;
        /// <summary>
        /// This is the normal gap between polls, and also the first delay after a connect.
        /// </summary>
        private const int LOGIN_POLL_TIMER_INTERVAL_MILLISECONDS = 250;
        /// <summary>
        /// This longer gap is used after data or an error, so a badge still on the reader is not
        /// reported over and over.
        /// </summary>
        private const int LOGIN_POLL_TIMER_AFTER_DATA_INTERVAL_MILLISECONDS = 1500;
        // Request data in stream of no more than 32 bytes.
        private const int USB_BUFFER_MAX_SIZE_BYTES = 32;
        // More conservative buffer size for legacy driver (2015-era).
        private const int LEGACY_USB_BUFFER_MAX_SIZE_BYTES = 16;

        // mReaderIsAlwaysOn determines whether we continuously poll for badge reader data as soon as we're able (default), or only
        // when requested by the GUI.
        private readonly bool mReaderIsAlwaysOn;

        // Several readers can be connected to this PC at once.  The SecondaryScannerId (optionally set from the config file)
        // identifies the reader whose scans are reported as coming from the secondary scanner.
        /// <summary>
        /// Set this to a valid LUID configured on a card reader to report scans from that reader as secondary scanner scans.
        /// </summary>
        private int mSecondaryScannerId;
        public int SecondaryScannerId
        {      
            get => mSecondaryScannerId;
            set
            {
                mSecondaryScannerId = value;
                // The index is looked up in the current id list. Setting the id before any connect
                // gives -1, and ConnectToReader works it out again for each device.
                mSecondaryScannerIndex = mDeviceIdList?.IndexOf(mSecondaryScannerId) ?? -1;
            }
        }
        /// <summary>
        /// The number of badge scanners detected by the software, regardless of whether they are properly initialized or not.
        /// </summary>
        public int NumScannersAvailable => mDeviceCount;
        /// <summary>
        /// True if a reader was identified that is expected to be connected on this PC.
        /// </summary>
        public bool SecondaryScannerIdentified => mDeviceIdList?.Contains(SecondaryScannerId) ?? false;
        /// <summary>
        /// Returns a list of the LUIDs configured for the devices connected to this PC.  The list is sorted in order of the devices
        /// that are polled by the driver.
        /// </summary>
        public List<int> ConnectedDeviceIds => mDeviceIdList.ToList();

        // mApiLock has to be locked for any calls to mHardwareInterface.
        private readonly object mApiLock = new object();

        // mBadgeFormatterLock has to be locked for any use of mBadgeFormatter, since it can change dynamically during several
        // parts of this class.  That will create a conflict if it's NULL at the time of invocation.
        private readonly object mBadgeFormatterLock = new object();

        // mDeviceDoesNotSupportGetID32 is set when the driver does not report a part number for the connected device.  In that
        // case the more modest legacy buffer size is used for reading badge data.
        private bool mDeviceDoesNotSupportGetID32 = false;
        private bool mHasShownConfigFailureError = false;
        // mLastReadWasError is primarily used to avoid logging lots of spam
        // in the event of a sequence of error conditions in the interface.
        private bool mLastReadWasError = false;

        // Keeps track of the number of devices detected when connection to the reader is successful (mHardwareInterface.Connect() returns true)
        private int mDeviceCount = 0;

        // Keeps track of which device is presently being polled for data.  Poll state is cycled at the start of each poll when more than 1 device is detected.
        private short mActiveDeviceIndex = 0;

        // Keeps track of when the secondary scanner is the current active scanner.
        private int mSecondaryScannerIndex = -1;

        // Keeps a map of the Device ID (LUID) that is connected to each USB Badge Reader.
        private readonly List<int> mDeviceIdList = new List<int>();

        // Clients (the RFIdSelfCheckInViewModel) need to differentiate between repeat badge reads so that they can detect when a
        // user leaves the scanner and then scans the same badge again.  The reader doesn't support this capability, so we need
        // to save the last badge data when it's returned so that we can pass it along.
        private string mLastBadgeData = null;

        // Index of the reader that produced mLastBadgeData.
        private short mLastBadgeDeviceIndex = 0;

        /// <summary>
        /// Constructor for the RFID Handler object
        /// </summary>
        /// <param name="info">reference to the GUI MainWindowInfo object</param>
        /// <param name="readerAlwaysOn">When True - reader is continuously polling for cards.  When False, polling starts only when a user scan is requested</param>
        public RFIDeasBadgeScanner(IDisplayManagerBase info, bool readerAlwaysOn = true, WcfBadgeScannerFormat badgeFormatInfo = null, int expectedSecondaryDeviceId = -1)
        {
            mBadgeFormatInfo = badgeFormatInfo;
            mReaderIsAlwaysOn = readerAlwaysOn;
            mBadgeFormatter = null;
            SecondaryScannerId = expectedSecondaryDeviceId;

            mInfo = info;

            // Subscribe to all of the events we're interested in.
            mInfo.EventManager.GetEvent<Events.ServiceParametersUpdateEvent>().Subscribe(OnServiceParametersUpdated, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<Events.UserScanRequestEvent>().Subscribe(OnUserScanRequestEvent, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<Events.BadgeFormatFileDownloaded>().Subscribe(OnBadgeFormatFileDownloaded, ThreadOption.BackgroundThread, true);

            // We only need to free run the reader if it's always on - else we will wait until the UserScanRequestEvent is received
            // to start the interface polling.
            if (mReaderIsAlwaysOn)
            {
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    // This runs off the constructor thread because connecting can make up to 3
                    // attempts.
                    lock (mApiLock)
                    {
                        Initialize();
                    }
                });
            }
        }

        private void Initialize()
        {
            // There are separate binaries needed to access the card reader API depending on whether this software is being run in a
            // Windows or Linux environment.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    Log.Write("Debugger running in linux ... we haven't figured this out yet so just do nothing");
                }
                else
                {
                    // This is the card reader connection code for Linux.
                    mHardwareInterface = new RFIDeasPcProxLinux();
                    if (ConnectToCardReader() == true)
                    {
                        Log.Write("RFIdeas badge reader connected with linux library");
                    }
                    else
                    {
                        Log.Write("Failed to initialize badge scanner");
                    }
                }
            }
            else
            {
                //  this is a Windows PC so use the the PCProx API reader DLL
                mHardwareInterface = new RFIdeasPcProxApi();
                if (ConnectToCardReader() == true)
                {
                    Log.Write("RFIdeas badge reader connected with modern DLL");
                }
                else
                {
                    Log.Write("RFIdeas badge reader NOT connected with modern DLL, retrying with legacy DLL");
                    if(RFIDeasPcProxLegacy.IsLibraryPresent())
                    {
                        mHardwareInterface = new RFIDeasPcProxLegacy();
                        if (ConnectToCardReader() == true)
                        {
                            Log.Write("RFIdeas badge reader connected with legacy DLL");
                        }
                        else
                        {
                            Log.Write("Failed to initialize badge scanner");
                        }
                    }
                    else
                    {
                        Log.Write("Legacy DLL not found; " + "Failed to initialize badge scanner");
                    }
                }
            }
        }

        /// <summary>
        /// Handled only when this class is not always polling.  Indicates when the user has requested a badge scan
        /// so we know to only poll for badge sources when we expect to encounter a user.
        /// </summary>
        private void OnUserScanRequestEvent(bool isStarting)
        {
            // In always-on mode the reader is set up once and keeps polling, so scan requests are
            // ignored.
            if (mReaderIsAlwaysOn)
            {
                return;
            }

            lock (mApiLock)
            {
                if (isStarting)
                {
                    // A start request runs a full Initialize each time and creates a new timer.
                    // The matching stop disposes it.
                    Initialize();
                }
                else
                {
                    StopReadingBadges();
                }
            }
        }

        // ***
        //  This method is called whenever the Service Parameters are updated.  We need to check for badge formatter updates here.
        //  We can also set some flags for formatting badge data that do not invoke a config file download or save capabilities -
        //  those need to be communicated using other events.
        //     In shutdown, we will receive an event with null service parameters when the update channel is closed.  Just ignore that event.
        // ***
        private void OnServiceParametersUpdated(WcfServiceParameters update)
        {
            if (update?.BadgeScannerFormat == null)
            {
                return;
            }

            // If the service parameters do not specify to use the custom format, plus we're already formatting data with the default
            //  scheme, ignore the update and move on.  This prevents us from having to invoke the OnBadgeFormatFileDownloaded() method 
            //  when we don't need to change anything. OTOH, continue below if we're transitioning from formatted to raw card data.
            if (!update.BadgeScannerFormat.Active && !(mBadgeFormatInfo?.Active ?? false))
            {
                return;
            }

            // The first time we're called with badge formatting info (when the GUI starts up) we don't have any existing
            // formatting to compare against, so initialize it and move on.  Else if we've switched between the default formatting
            // and the custom method, we can just flip our Formatter On/Off switch and move one.
            if (!update.BadgeScannerFormat.Active )
            {
                mBadgeFormatInfo = update.BadgeScannerFormat;
                lock (mBadgeFormatterLock)
                {
                    mBadgeFormatter = null;
                }
            }
            else if (mBadgeFormatInfo == null ||
                     update.BadgeScannerFormat.ConfigFileTimeStamp != mBadgeFormatInfo.ConfigFileTimeStamp)
            {
                // If new formatting information is received since the last update we download the new format file and
                // save the properties for formatting the badge - this makes sure we only download the format file once
                // each time we enter this application.
                mBadgeFormatInfo = update.BadgeScannerFormat;

                // The null check stops the reader from re-initializing while the file is still
                // missing. The download event will call the handler again once it arrives.
                if (CheckForConfigFilePath() != null)
                {
                    OnBadgeFormatFileDownloaded(null);
                }
            }
            else if (mBadgeFormatInfo.UseStringFormatting != update.BadgeScannerFormat.UseStringFormatting)
            {
                mBadgeFormatInfo = update.BadgeScannerFormat;

                if (update.BadgeScannerFormat.UseStringFormatting == false)
                {
                    //  this means we are transitioning to unformatted
                    lock (mBadgeFormatterLock)
                    {
                        mBadgeFormatter = null;
                    }
                }
                else
                {
                    //  this means we're transitioning to formatted data
                    if (CheckForConfigFilePath() != null)
                    {
                        OnBadgeFormatFileDownloaded(null);
                    }
                }
            }
        }

        private void StopReadingBadges()
        {
            // The timer is disposed and set to null first, so a poll already under way cannot
            // re-arm it. RestartPollTimer skips a null timer.
            if (mReaderPollingTimer != null)
            {
                mReaderPollingTimer.Dispose();
                mReaderPollingTimer = null;
            }

            //  try to disconnect from the card reader
            try
            {
                if (mHardwareInterface != null)
                {
                    Log.Write("Disconnecting from card reader");
                    mHardwareInterface.Disconnect();
                    Log.Write("Disconnected from card reader");
                }
            }
            catch (Exception)
            {
                try
                {
                    //	try again
                    mHardwareInterface.Disconnect();
                    Log.Write("Disconnected from card reader");
                }
                catch (Exception xx)
                {
                    Log.Write(xx);
                }
            }
        }

        /// <summary>
        /// Unsubscribing comes before the stop, so no event handler can start the reader again
        /// after disposal.
        /// </summary>
        public void Dispose()
        {
            mInfo.EventManager.GetEvent<Events.ServiceParametersUpdateEvent>().Unsubscribe(OnServiceParametersUpdated);
            mInfo.EventManager.GetEvent<Events.UserScanRequestEvent>().Unsubscribe(OnUserScanRequestEvent);
            mInfo.EventManager.GetEvent<Events.BadgeFormatFileDownloaded>().Unsubscribe(OnBadgeFormatFileDownloaded);

            // The lock waits for any poll in progress to finish before the reader is disconnected.
            lock (mApiLock)
            {
                StopReadingBadges();
            }
        }

        /// <summary>
        /// This method checks that the badge config file exists and is available.  The need to confirm it exists has arisen because we
        /// are distributing this code assuming that it is compatible with the legacy (2014-2015 vintage) badge formats produced at that
        /// time.  We need to make sure that the config file path isn't too long for the card reader.  If we miss that situation, we
        /// would be unable to communicate with the card reader at all.
        /// </summary>
        /// <returns>The config file path, or null if no usable config file is available</returns>
        private string CheckForConfigFilePath()
        {
            // Only check for a config file if formatting is activated
            string configPath = null;
            // An inactive format always clears the formatter. Then every read returns raw hex.
            if (mBadgeFormatInfo?.Active == true)
            {
                FileTypesLocator locator = new FileTypesLocator(new WcfFileTransferRequest()
                {
                    Type = FileTypes.BadgeScannerFormat,
                    StartTime = mBadgeFormatInfo.ConfigFileTimeStamp
                });
                configPath = locator.FullPath;

                //  Check that the file actually exists, or will sometime soon.  In GUIs that store the config file this means that the current
                //  version of the file needs to be downloaded from the host service.
                if (!File.Exists(configPath))
                {
                    Log.Write(Log.Type.ERROR, "Badge config file not found at " + configPath);
                    // The admin client fetches the file directly, but configPath keeps the missing
                    // path, so the length check still applies to it. Other GUIs queue a download
                    // and return null for now.
                    if (mInfo.GuiType == GuiTypes.AdminClient)
                    {
                        try
                        {
                            BadgeScannerConfigFileGetter getter = new BadgeScannerConfigFileGetter(mBadgeFormatInfo, mInfo);
                            getter.Execute();
                        }
                        catch (Exception hy)
                        {
                            Log.Write(hy);
                            configPath = null;
                            mBadgeFormatter = null;
                        }
                    }
                    else
                    {
                        WcfFileTransferRequest request = new WcfFileTransferRequest()
                        {
                            DownloadFromService = true,
                            Type = FileTypes.BadgeScannerFormat,
                            StartTime = mBadgeFormatInfo.ConfigFileTimeStamp
                        };

                        //  enqueue a request to retrieve the card reader configuration file
                        FileTransferGuiRequester requester = new FileTransferGuiRequester(request);
                        LogInfo tempInfo = new LogInfo(mInfo.DbConnectionString);

                        requester.ManageUpdate(tempInfo, mInfo.EventManager);
                        configPath = null;
                        mBadgeFormatter = null;
                    }
                }

                // Check that the file path length is not too long or may interfere with the card reader.
                if (configPath?.Length > 255)
                {
                    Log.Write(Log.Type.ERROR, $"Badge config file path length of {configPath.Length} exceeds maximum value of 255: {configPath} ");
                    configPath = null;
                    mBadgeFormatter = null;
                }
            }
            else
            {
                mBadgeFormatter = null;
            }

            return configPath;
        }

        private bool ConnectToReader()
        {
            try
            {

                // The counters are reset before Connect so that a failed or throwing connect
                // leaves no readers to poll. PollBadgeReader then treats the count of 0 as a
                // single device at index 0.
                mDeviceCount = 0;
                mSecondaryScannerIndex = -1;
                mActiveDeviceIndex = 0;
                bool result = mHardwareInterface.Connect();

                if (result == true)
                {                    
                    // The config path is checked once, before the loop, and the same file is
                    // loaded into every detected reader.
                    string configPath = CheckForConfigFilePath();

                    //  check to see if we have more than 1 card reader
                    mDeviceCount = mHardwareInterface.GetDeviceCount();
                    mLastReadWasError = false;
                    mDeviceIdList.Clear();

                    // Cycle through and set up all detected devices.
                    for (int i = 0; i < mDeviceCount; i++)
                    {
                        // Each setup call below acts on the active device, so it has to be
                        // selected first for each index.
                        mHardwareInterface.SetActiveDevice((short)i);

                        if (configPath != null)
                        {
                            bool success = mHardwareInterface.LoadConfigFromFile(configPath);
                            Log.Write("load badge config from file: " + (success ? "success" : "failed"));

                            if (!success)
                            {
                                // When the reader is always on, the overlay appears only once per
                                // run, because reconnects repeat this loop. When polling is done
                                // on request, it appears on each failed scan request.
                                if (!mHasShownConfigFailureError || !mReaderIsAlwaysOn)
                                {
                                    mHasShownConfigFailureError = true;
                                    ConditionInfo error;
                                    if (!mHardwareInterface.SupportsLoadConfigFromFile)
                                    {
                                        error = new ConditionInfo(ConditionCodes.SDC_BADGE_READER_CONFIG_VERSION_CONFLICT,
                                            ConditionLocations.CARD_READER, "Custom badge formatting not compatible with legacy driver.  Contact technical support.");
                                    }
                                    else
                                    {
                                        error = new ConditionInfo(ConditionCodes.SDC_BADGE_SCANNER_FORMAT_FAILED,
                                            ConditionLocations.CARD_READER, "Badge reader failed to load custom config.  Contact technical support.");
                                    }

                                    new ErrorMessageOverlayVM(error, mInfo).Launch();
                                }
                            }
                        }

                        LogCardConfigurationSettings();

                        int newDeviceId = mHardwareInterface.GetDeviceUserID();

                        // Need to check that devices are unique based on their configured LUIDs.  LUID defaults to 0, and we need to
                        // change it to a 2-byte random value for each additional reader.  Note - this has the wierdness of allowing
                        // you to get into a situation where a card reader has been manually configured to have an LUID that duplicates
                        // the default for a subsequently connected card reader from a different vendor.  This seems unlikely though.
                        if (mDeviceCount > 1 && (newDeviceId == 0 || mDeviceIdList.Contains(newDeviceId)))
                        {
                            Random rand = new Random();
                            short newLuid = 0;
                            bool commonLuid;
                            do
                            {
                                // Next(short.MaxValue) returns 0 to 32766, so the cast to short
                                // never overflows. 0 is rejected by the loop condition.
                                newLuid = (short)rand.Next(short.MaxValue);
                                commonLuid = newLuid == 0 || mDeviceIdList.Contains(newLuid);
                            }
                            while (commonLuid);

                            Log.Write($"Writing LUID: prev {newDeviceId}, new {newLuid}");
                            // This writes the new LUID to the reader itself, so the id stays on
                            // the device across reconnects.
                            mHardwareInterface.SetDeviceUserID(newLuid);
                            Log.Write("Writing LUID complete");
                            newDeviceId = newLuid;
                        }

                        mDeviceIdList.Add(newDeviceId);

                        if (newDeviceId == SecondaryScannerId)
                        {
                            // The secondary index is set by position in this loop, which matches
                            // the index that polling later passes to SetActiveDevice.
                            mSecondaryScannerIndex = i;
                            Log.Write($"Connected to expected secondary scanner LUID: {newDeviceId}");
                        }
                        else
                        {
                            Log.Write($"Connected to card reader LUID: {newDeviceId}");
                        }
                    }

                    return (true);
                }
            }
            catch (Exception ehs)
            {
                // Exceptions from Connect are logged only once per run of errors. The same flag is
                // used by the poll error check.
                if (mLastReadWasError == false)
                {
                    mLastReadWasError = true;
                    Log.Write(ehs);
                }
            }

            return (false);
        }

        /// <summary>
        /// This method is called after a successful connection.  It logs the last connected devices configuration
        /// settings.  It also checks whether the library used to control this device is the latest library or a
        /// legacy version (These were separated due to compatibility issues with .NET Core).  We need to know which
        /// library is being utilized so that we can disable some special capabilities the new library has that
        /// the legacy library did not.  Specifically, we need to disable the custom config file provided by the
        /// server, and the PC/SC interface which allows direct communications with third-party
        /// smartcards.  Disabling them don't materially change how the card reader functions for this usage.
        /// </summary>
        private void LogCardConfigurationSettings()
        {
            // first log all of the general information about the device
            StringBuilder logString = new StringBuilder();
            try
            {
                logString.Append(mHardwareInterface.GetGeneralDeviceLogInfo());

                // While we read the part number, also check to see if the driver is being run
                // In legacy mode.
                StringBuilder partNumberString = new StringBuilder();
                //	log the part number of the reader.
                try
                {
                    // The part number is read one character at a time until a NUL, with at most
                    // 127 characters.
                    for (ushort loop = 0; loop < 127; loop++)
                    {
                        char curChar = mHardwareInterface.GetPartNumberChar(loop);

                        if (curChar == '\0')
                        {
                            break;
                        }

                        partNumberString.Append(curChar);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                logString.Append($"PN: {partNumberString}; ");

                // If the driver hasn't returned the part number, then use the legacy buffer size
                // when reading badge data.
                if (partNumberString.Length == 0)
                {
                    mDeviceDoesNotSupportGetID32 = true;
                }
                else
                {
                    mDeviceDoesNotSupportGetID32 = false;
                }

                // set this flag so we can include some special logging in the reader config info
                bool doingStringFormatting = mBadgeFormatInfo?.UseStringFormatting ?? false;

                // Call a method defined inside the interface to log any specific settings it uses.                    
                // This method also contains code for disabling some special functions incompatible
                // with the legacy driver.
                mHardwareInterface.LogReaderConfigInfo(doingStringFormatting, logString);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                // The collected text is logged in finally, so whatever was gathered before a
                // failure is still written.
                Log.Write(logString.ToString());
            }
        }

        /// <summary>
        /// Entry point for time polling for badges
        /// </summary>
        private void OnReaderPollingTimerElapsed()
        {
            try
            {
                lock (mApiLock)
                {
                    PollBadgeReader();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private void RestartPollTimer(bool useExtendedTime)
        {
            if (mReaderPollingTimer != null)
            {
                // After data or an error the next poll waits 1500 ms instead of 250 ms. This gives
                // the user time to lift the badge before the reader is read again.
                int time = useExtendedTime ? LOGIN_POLL_TIMER_AFTER_DATA_INTERVAL_MILLISECONDS : LOGIN_POLL_TIMER_INTERVAL_MILLISECONDS;
                mReaderPollingTimer.Start(time);
            }
        }

        /// <summary>
        /// Poll the badge reader to find new data, if any.  When more than one reader is connected, each poll moves on to
        /// the next reader.
        /// </summary>
        private void PollBadgeReader()
        {
            // If we get data (or an error) then we request data again after a slightly longer interval to allow for badge removal.
            bool useExtendedPollTime = false;

            try
            {
                // With two or more readers the index moves on before each read. With 3 readers the
                // polls go 1, 2, 0, 1, and so on. The first poll after a connect reads device 1,
                // not device 0.
                if(mDeviceCount > 1)
                {
                    mActiveDeviceIndex++;
                    if (mActiveDeviceIndex >= mDeviceCount)
                    {
                        mActiveDeviceIndex = 0;
                    }

                    // The library reads from whichever device was last made active, so this has to
                    // come before the error check and the read.
                    mHardwareInterface.SetActiveDevice(mActiveDeviceIndex);
                }
                else
                {
                    mActiveDeviceIndex = 0;
                }

                // Check for reader errors
                bool errorOccurred = CheckForAndClearBadgeReaderError();
                if(errorOccurred)
                {
                    useExtendedPollTime = true;
                }
                else
                {                                     
                    // Check for new badge data
                    string badgeData = CheckForBadgeData();
                    if (badgeData != null)
                    {
                        mInfo.EventManager.GetEvent<Events.UserScanReceivedEvent>().Publish(
                            new UserScanData(badgeData,
                                             mActiveDeviceIndex == mSecondaryScannerIndex
                                               ? UserScanSources.SECONDARY_SCANNER
                                               : UserScanSources.PRIMARY_SCANNER,
                                             mDeviceIdList[mActiveDeviceIndex],
                                             badgeData == mLastBadgeData && mActiveDeviceIndex == mLastBadgeDeviceIndex));
                        useExtendedPollTime = true;
                    }

                    // This is set on every read, and on empty polls of the reader that gave the last
                    // data, so a null read between two scans of the same badge clears it. The repeat
                    // flag is true only for back-to-back reads with no empty poll between them.
                    if (badgeData != null || mActiveDeviceIndex == mLastBadgeDeviceIndex)
                    {
                        mLastBadgeData = badgeData;
                        mLastBadgeDeviceIndex = mActiveDeviceIndex;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // This runs even after an exception, so polling keeps going. The timer is one-shot and
            // only this call arms it again.
            RestartPollTimer(useExtendedPollTime);
        }

        /// <summary>
        /// This method checks for a library error from the device.  This happens when the card reader is disconnected and reconnected,
        /// and the library reports that it is receiving no data.
        /// </summary>
        /// <returns>True of an error is detected</returns>
        private bool CheckForAndClearBadgeReaderError()
        {
            // we have to always re-do this check otherwise we won't know when an error has been cleared
            int retVal = mHardwareInterface.GetLastLibraryError();

            // Once the error flag is set it stays set until a connect succeeds and clears it.
            // Until then every poll tries to reconnect, even if the library now reports 0.
            if (retVal != 0 || mLastReadWasError)
            {
                // The error is logged only on the first poll of a run of errors, so a reader that
                // stays failed does not flood the log.
                if (!mLastReadWasError)
                {
                    mLastReadWasError = true;
                    Log.Write(Log.Type.ERROR, $"Badge scanner failure, code 0x{retVal:X8}");
                }

                // try to reinitialize the reader
                lock (mApiLock)
                {
                    // This connect resets the device count, index and id list but does not create
                    // a new timer. The existing one-shot timer keeps polling.
                    ConnectToReader();
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// This method contains the logic that reads the bits off of the badge reader and returns them to
        /// the caller.  There are two modes of operation depending on whether a badge formatter is in use.
        /// If there is none then we don't format the data and simply return the badge ID bits in hex ("Raw" format).
        /// </summary>
        private string CheckForBadgeData()
        {
            int retVal;
            
            // Use the more modest buffer size if the legacy card format or driver version is in use
            if (mBadgeFormatInfo == null || mDeviceDoesNotSupportGetID32)
            {
                retVal = mHardwareInterface.GetIdNumBitsLegacy(LEGACY_USB_BUFFER_MAX_SIZE_BYTES);
            }
            else
            {
                retVal = mHardwareInterface.GetIdNumBits(USB_BUFFER_MAX_SIZE_BYTES);                
            }

            // retVal is 0 if there are no bits to record, or a positive value for
            // the number of bits of badge data that we've read.
            if (retVal > 0)
            {
                // This step converts the readers bit response to a byte array.  int division is purposefully used to convert the
                // bit value into a byte-array value.
                int bytesInResponse = retVal / 8;

                // As the library says, if there are any leftover bits, we add one more byte to hold the remainder.  If there are no
                // extra bits then this won't be included.
                if ((retVal & 0x7) != 0)
                {
                    bytesInResponse++;
                }

                // Extract the response in byte format
                byte[] responseBytes = new byte[bytesInResponse];
                for (short cnt = 0; cnt < bytesInResponse; cnt++)
                {
                    responseBytes[cnt] = mHardwareInterface.GetIdByte(cnt);
                }

                lock (mBadgeFormatterLock)
                {
                    // Format the string.  If it's formatted (mBadgeFormatter != NULL)
                    // then GetFormattedBadge() will run the mapping file.  Else we
                    // return a string of the hex byte values captured by the reader.
                    if (mBadgeFormatter == null)
                    {
                        // The bytes are reversed before hex formatting, so the last byte read
                        // comes first; bytes {0x12, 0x34, 0xAB} give "AB3412". A badge always maps
                        // to the same string, so repeat scans compare equal.
                        string rawBadge = string.Join("", responseBytes
                                                               .Reverse()
                                                               .Select(b => b.ToString("X2")));
                        return rawBadge;
                    }
                    else
                    {
                        // The bit count is passed with the bytes because the byte array may hold
                        // up to 7 padding bits in its last byte.
                        return mBadgeFormatter.GetFormattedBadge(responseBytes, retVal);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Event handler clled when a new validation mapping file is downloaded.  Causes the driver to restart and attempt
        /// to use the newly provided validation mapping (if any).
        /// This method doesn't invoke the connection logic directly; the re-initialization runs as a background task.
        /// </summary>
        /// <param name="a"></param>
        private void OnBadgeFormatFileDownloaded(object a)
        {
            // We can only interrupt / handle this event if reader polling is always on.  If we're waiting for user login than the client
            // hasn't transitioned us into a "polled" state yet, so we can ignore the event for now and wait until we're unlocked
            // to handle it.
            if (mReaderIsAlwaysOn)
            {
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    Log.Write("Badge format file downloaded, re-initializing badge reader");
                    // stop polling, initialize, restart.
                    lock (mApiLock)
                    {
                        StopReadingBadges();
                        Initialize();
                    }
                });
            }
        }

        /// <summary>
        /// External USB connections need a short warm-up period before they are fully functional.  As such, we allow
        /// some retries to come on-line when the reader is always on.  No error is displayed to the user when the
        /// connection fails.
        /// </summary>
        /// <returns>True if connected to the card reader and polling has started</returns>
        private bool ConnectToCardReader()
        {
            Log.Write("PcProx library version: " + mHardwareInterface.GetLibraryVersion());

            //  if we are always checking for badges, then loop waiting for a connection.
            int attempts = mReaderIsAlwaysOn ? 3 : 1;

            bool connectedToCardReader = false;

            while (!connectedToCardReader && attempts-- > 0)
            {
                connectedToCardReader = ConnectToReader();
            }

            if (connectedToCardReader)
            {
                //  this initializes the badge polling
                mReaderPollingTimer = new OneShotTimer(OnReaderPollingTimerElapsed, LOGIN_POLL_TIMER_INTERVAL_MILLISECONDS);
                RestartPollTimer(false);
            }

            return connectedToCardReader;
        }
    }
}
