/*
 * Holds the service's settings: database connection, service name, file server path, TCP and HTTPS
 * endpoints, API HTTP/HTTPS ports, throttling, device callback tuning, worker threads, auto-clear
 * retention and dashboard refresh delay. Most setters store the new value and raise a
 * property-change notification through the base class's OnPropertyChanged, usually only when the
 * value differs. Three on/off flags also seed their companion number when switched on and it is
 * still 0. GetHttpsServiceConnectionParameters packs the HTTPS settings into one
 * ServiceConnectionParameters object. LogInfo writes the settings as text, grouped per line.
 */
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlSystem
{
    /// <summary>
    /// With System.Serializable, runtime serialization works on the instance fields, so renaming,
    /// retyping or removing an m-prefixed field changes the serialized form of this object.
    /// </summary>
    [System.Serializable]
    public class ServicePreferences : Common.NotifyPropertyChangedBase, ILoggable
    {
        private string mWindowsServiceName;

        private string mDatabaseServer;
        private string mDatabaseName;
        private bool mDatabaseUseWindowsAuthentication;
        private string mDatabaseUser;
        /// <summary>
        /// Backs DatabasePassword_V9_0_6_X, the only password property here with a backing field
        /// and change notification; DatabasePassword and DatabasePassword_V9_0_5_X are plain
        /// auto-properties.
        /// </summary>
        private string mDatabasePassword_V9_0_6_X;

        private string mServiceName;

        private string mAdminDatabaseUser;
        private string mAdminDatabasePassword;

        private string mFileServerPath;

        private bool mIsServiceModelOverriddenByConfigFiles;

        /// <summary>
        /// A new instance starts with the TCP endpoint enabled, while every other bool field starts
        /// false.
        /// </summary>
        private bool mIsTcpServiceEnabled = true;
        private int mServicePort;
        private int mServiceStreamingPort;

        private bool mIsHttpsServiceEnabled;
        private string mServiceHttpsHostName;
        private int mServiceHttpsPort;
        private bool mIsHttpsServicePathOverridden;
        private string mHttpsServicePath;
        private bool mIsHttpsStreamingPathOverridden;
        private string mHttpsStreamingPath;

        private bool mHttpsOverrideClientCert;
        private bool mHttpsNETEndpointEnabled;

        /// <summary>
        /// Paired with mServiceThrottling; switching this flag on seeds that number when it is
        /// still 0 (see IsServiceThrottlingOverriden).
        /// </summary>
        private bool mIsServiceThrottlingOverriden;
        private int mServiceThrottling;

        private bool mIsApiHttpEnabled;
        private int mApiHttpPort;
        private bool mIsApiHttpsEnabled;
        private int mApiHttpsPort;

        private bool mUseServiceForDbCalls;
        private bool mDisableAttachments;
        private bool mDisableGZipStreaming;
        private bool mDisableBinaryFormatterStreaming;
        private bool mDeviceCallbackDisableThrottle;
        /// <summary>
        /// Stored and logged as a plain int; no value is checked or mapped in this class.
        /// </summary>
        private int mDeviceCallbackProcessCallbackQueueMethod;
        private int mDeviceCallbackMaxDbConnections;
        private int mDeviceCallbackPendingUpdateReadBatchSize;

        private int mDeviceUpdateMaxDbConnections;

        private int mMinWorkerThreads;
        /// <summary>
        /// Set to DASHBOARD_REFRESH_DELAY_SEC_DEFAULT by the constructor, so a new instance starts
        /// at 10 seconds rather than 0.
        /// </summary>
        private int mDashboardRefreshDelaySeconds;

        /*    DEFAULT   MIN   MAX
         *      10       3   600 */
        public ServicePreferences()
        {
            // Writes the field directly, not the property, so no change notification is raised
            // while constructing.
            mDashboardRefreshDelaySeconds = DASHBOARD_REFRESH_DELAY_SEC_DEFAULT;
        }

        /// <summary>
        /// Value CoerceDashboardRefreshDelaySeconds returns for an input of 0.
        /// </summary>
        public const int DASHBOARD_REFRESH_DELAY_SEC_DEFAULT = 10;
        /// <summary>
        /// Lower bound applied by CoerceDashboardRefreshDelaySeconds to any nonzero input below it,
        /// negatives included.
        /// </summary>
        public const int DASHBOARD_REFRESH_DELAY_SEC_MIN = 3;
        /// <summary>
        /// Upper bound applied by CoerceDashboardRefreshDelaySeconds to any input above it.
        /// </summary>
        public const int DASHBOARD_REFRESH_DELAY_SEC_MAX = 600;

        /// <summary>
        /// Each auto-clear flag is paired with a day count; switching the flag on seeds 365 days
        /// when the count is still 0.
        /// </summary>
        private bool mIsAutoClearHistoryEnabled;
        private int mAutoClearHistoryDays;

        private bool mIsAutoClearArchiveImagesEnabled;
        private int mAutoClearArchiveImageDays;

        public string WindowsServiceName
        {
            get => mWindowsServiceName;
            set
            {
                // For strings, != compares text by value, so assigning an equal string raises no
                // notification; null and an empty string count as different.
                if (value != mWindowsServiceName)
                {
                    mWindowsServiceName = value;
                    OnPropertyChanged("WindowsServiceName");
                }
            }
        }

        public string DatabaseServer
        {
            get => mDatabaseServer;
            set
            {
                if (value != mDatabaseServer)
                {
                    mDatabaseServer = value;
                    OnPropertyChanged("DatabaseServer");
                }
            }
        }

        public string DatabaseName
        {
            get => mDatabaseName;
            set
            {
                if (value != mDatabaseName)
                {
                    mDatabaseName = value;
                    OnPropertyChanged("DatabaseName");
                }
            }
        }
        
        public bool DatabaseUseWindowsAuthentication
        {
            get => mDatabaseUseWindowsAuthentication;
            set
            {
                if (value != mDatabaseUseWindowsAuthentication)
                {
                    mDatabaseUseWindowsAuthentication = value;
                    OnPropertyChanged("DatabaseUseWindowsAuthentication");
                }
            }
        }

        public string DatabaseUser
        {
            get => mDatabaseUser;
            set
            {
                if (value != mDatabaseUser)
                {
                    mDatabaseUser = value;
                    OnPropertyChanged("DatabaseUser");
                }
            }
        }

        /// <summary>
        /// Auto-property with no change notification, so bound views are not told when it is
        /// assigned.
        /// </summary>
        public string DatabasePassword { get; set; }

        /// <summary>
        /// Auto-property like DatabasePassword: no notification and no equality check.
        /// </summary>
        public string DatabasePassword_V9_0_5_X { get; set; }

        /// <summary>
        /// Unlike the other two database password properties, this one raises a notification when
        /// its value changes.
        /// </summary>
        public string DatabasePassword_V9_0_6_X
        {
            get => mDatabasePassword_V9_0_6_X;
            set
            {
                if (value != mDatabasePassword_V9_0_6_X)
                {
                    mDatabasePassword_V9_0_6_X = value;
                    OnPropertyChanged("DatabasePassword_V9_0_6_X");
                }
            }
        }

        public string ServiceName
        {
            get => mServiceName;
            set
            {
                if (value != mServiceName)
                {
                    mServiceName = value;
                    OnPropertyChanged("ServiceName");
                }
            }
        }

        public string AdminDatabaseUser
        {
            get => mAdminDatabaseUser;
            set
            {
                if (value != mAdminDatabaseUser)
                {
                    mAdminDatabaseUser = value;
                    OnPropertyChanged("AdminDatabaseUser");
                }
            }
        }

        public string AdminDatabasePassword
        {
            get => mAdminDatabasePassword;
            set
            {
                if (value != mAdminDatabasePassword)
                {
                    mAdminDatabasePassword = value;
                    OnPropertyChanged("AdminDatabasePassword");
                }
            }
        }

        /// <summary>
        /// Blank input is normalized to null, so the stored path is either null or a string with at
        /// least one non-whitespace character.
        /// </summary>
        public string FileServerPath
        {
            get => mFileServerPath;
            set
            {
                // The check runs before normalization: with the current value null, assigning "
                // " passes the check, stores null again and still raises FileServerPath changed.
                if (mFileServerPath != value)
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        mFileServerPath = null;
                    }
                    else
                    {
                        mFileServerPath = value;
                    }
                    OnPropertyChanged("FileServerPath");
                }
            }
        }

        /// <summary>
        /// Indicates if <see cref="Wcf.BasicHttpBindingTypes"/> have been manually edited by the Admin User on the config files of the
        /// Tool Control Service in the service's local machine.
        /// if true, the service will run with the overriden service model that AdminUser set manually in the config file.
        /// if false the service will create and run with a service model that complies with the current service preferences
        /// and save new configuration files that are compatible with the Service - Client algorithms. 
        /// </summary>
        public bool IsServiceModelOverriddenByConfigFiles
        {
            get => mIsServiceModelOverriddenByConfigFiles;
            set
            {
                if (value != mIsServiceModelOverriddenByConfigFiles)
                {
                    mIsServiceModelOverriddenByConfigFiles = value;
                    OnPropertyChanged("IsServiceModelOverriddenByConfigFiles");
                }
            }
        }

        /// <summary>
        /// Indicates if <see cref="Wcf.BasicHttpBindingTypes.Tcp"/> endpoint is enabled.
        /// </summary>
        public bool IsTcpServiceEnabled
        {
            get => mIsTcpServiceEnabled;
            set
            {
                if (value != mIsTcpServiceEnabled)
                {
                    mIsTcpServiceEnabled = value;
                    OnPropertyChanged("IsTcpServiceEnabled");
                }
            }
        }

        /// <summary>
        /// No range check; any int, including 0 or a negative number, is stored as given.
        /// </summary>
        public int ServicePort
        {
            get => mServicePort;
            set
            {
                if (mServicePort != value)
                {
                    mServicePort = value;
                    OnPropertyChanged("ServicePort");
                }
            }
        }

        /// <summary>
        /// No range check; nothing here keeps it different from ServicePort.
        /// </summary>
        public int ServiceStreamingPort
        {
            get => mServiceStreamingPort;
            set
            {
                if (mServiceStreamingPort != value)
                {
                    mServiceStreamingPort = value;
                    OnPropertyChanged("ServiceStreamingPort");
                }
            }
        }

        /// <summary>
        /// Indicates if <see cref="Wcf.BasicHttpBindingTypes.Https"/> endpoint is enabled.
        /// </summary>
        public bool IsHttpsServiceEnabled
        {
            get => mIsHttpsServiceEnabled;
            set
            {
                if (value != mIsHttpsServiceEnabled)
                {
                    mIsHttpsServiceEnabled = value;
                    OnPropertyChanged("IsHttpsServiceEnabled");
                }
            }
        }

        /// <summary>
        /// No format check; the text is passed as is to GetHttpsServiceConnectionParameters.
        /// </summary>
        public string ServiceHttpsHostName
        {
            get => mServiceHttpsHostName;
            set
            {
                if (mServiceHttpsHostName != value)
                {
                    mServiceHttpsHostName = value;
                    OnPropertyChanged("ServiceHttpsHostName");
                }
            }
        }

        /// <summary>
        /// No range check; passed as is to GetHttpsServiceConnectionParameters.
        /// </summary>
        public int ServiceHttpsPort
        {
            get => mServiceHttpsPort;
            set
            {
                if (mServiceHttpsPort != value)
                {
                    mServiceHttpsPort = value;
                    OnPropertyChanged("ServiceHttpsPort");
                }
            }
        }

        /// <summary>
        /// Indicates if the default Https Service path has been overriden by <see cref="HttpsServicePath"/>.
        /// </summary>
        public bool IsHttpsServicePathOverridden
        {
            get => mIsHttpsServicePathOverridden;
            set
            {
                if (mIsHttpsServicePathOverridden != value)
                {
                    mIsHttpsServicePathOverridden = value;
                    OnPropertyChanged("IsHttpsServicePathOverridden");
                }
            }
        }

        /// <summary>
        /// The path to the service, relative to <see cref="ServiceHttpsHostName"/> and <see cref="ServiceHttpsPort"/>.
        /// </summary>
        public string HttpsServicePath
        {
            // Used by GetHttpsServiceConnectionParameters only while IsHttpsServicePathOverridden
            // is true; otherwise the value is kept but ignored there.
            get => mHttpsServicePath;
            set
            {
                if (mHttpsServicePath != value)
                {
                    mHttpsServicePath = value;
                    OnPropertyChanged("HttpsServicePath");
                }
            }
        }

        /// <summary>
        /// Indicates if the default Https Streaming path has been overriden by <see cref="HttpsStreamingPath"/>.
        /// </summary>
        public bool IsHttpsStreamingPathOverridden
        {
            get => mIsHttpsStreamingPathOverridden;
            set
            {
                if (mIsHttpsStreamingPathOverridden != value)
                {
                    mIsHttpsStreamingPathOverridden = value;
                    OnPropertyChanged("IsHttpsStreamingPathOverridden");
                }
            }
        }

        /// <summary>
        /// The path to the streaming service, relative to <see cref="ServiceHttpsHostName"/> and <see cref="ServiceHttpsPort"/>.
        /// </summary>
        public string HttpsStreamingPath
        {
            // Used by GetHttpsServiceConnectionParameters only while
            // IsHttpsStreamingPathOverridden is true.
            get => mHttpsStreamingPath;
            set
            {
                if (mHttpsStreamingPath != value)
                {
                    mHttpsStreamingPath = value;
                    OnPropertyChanged("HttpsStreamingPath");
                }
            }
        }

        public bool HttpsOverrideClientCert
        {
            get => mHttpsOverrideClientCert;
            set
            {
                if (mHttpsOverrideClientCert != value)
                {
                    mHttpsOverrideClientCert = value;
                    OnPropertyChanged("HttpsOverrideClientCert");
                }
            }
        }

        /// <summary>
        /// Indicates if <see cref="Wcf.BasicHttpBindingTypes.HttpsNET"/> endpoint is enabled.
        /// </summary>
        public bool HttpsNETEndpointEnabled
        {
            get => mHttpsNETEndpointEnabled;
            set
            {
                if (mHttpsNETEndpointEnabled != value)
                {
                    mHttpsNETEndpointEnabled = value;
                    OnPropertyChanged("HttpsNETEndpointEnabled");
                }
            }
        }

        /// <summary>
        /// Indicates if the default Service Throttling was overriden by a custom <see cref="ServiceThrottling"/> number.
        /// </summary>
        public bool IsServiceThrottlingOverriden
        {
            // Switching off leaves ServiceThrottling as it was, so a later switch back on keeps
            // the earlier custom number instead of reseeding it.
            get => mIsServiceThrottlingOverriden;
            set
            {
                if (mIsServiceThrottlingOverriden != value)
                {
                    mIsServiceThrottlingOverriden = value;

                    // The field was assigned just above, so this branch runs only on a
                    // false-to-true change.
                    if (mIsServiceThrottlingOverriden) // true
                    {
                        const int DEFAULT_SERVICE_THROTTLING = 200;
                        // Example: with ServiceThrottling 0, turning the flag on sets it to 200;
                        // with ServiceThrottling 150 it stays 150.
                        if (ServiceThrottling == 0)
                        {
                            // Goes through the ServiceThrottling setter, so ServiceThrottling
                            // changed is raised before IsServiceThrottlingOverriden changed.
                            ServiceThrottling = DEFAULT_SERVICE_THROTTLING;
                        }
                    }

                    OnPropertyChanged("IsServiceThrottlingOverriden");
                }
            }
        }

        /// <summary>
        /// The actual Service Throttling in use.
        /// If <see cref="IsServiceThrottlingOverriden"/> is true, this is a custom number.
        /// Otherwise, this is the default Service Throttling number.
        /// </summary>
        public int ServiceThrottling
        {
            // Holds whatever was last assigned or seeded; this getter does not fall back to a
            // default when the override flag is false.
            get => mServiceThrottling;
            set
            {
                if (mServiceThrottling != value)
                {
                    mServiceThrottling = value;
                    OnPropertyChanged("ServiceThrottling");
                }
            }
        }

        public bool IsApiHttpEnabled
        {
            get => mIsApiHttpEnabled;
            set
            {
                if (value != mIsApiHttpEnabled)
                {
                    mIsApiHttpEnabled = value;
                    OnPropertyChanged("IsApiHttpEnabled");
                }
            }
        }

        /// <summary>
        /// No range check; stored and logged as given.
        /// </summary>
        public int ApiHttpPort
        {
            get => mApiHttpPort;
            set
            {
                if (value != mApiHttpPort)
                {
                    mApiHttpPort = value;
                    OnPropertyChanged("ApiHttpPort");
                }
            }
        }

        public bool IsApiHttpsEnabled
        {
            get => mIsApiHttpsEnabled;
            set
            {
                if (value != mIsApiHttpsEnabled)
                {
                    mIsApiHttpsEnabled = value;
                    OnPropertyChanged("IsApiHttpsEnabled");
                }
            }
        }

        /// <summary>
        /// No range check; nothing here keeps it different from ApiHttpPort.
        /// </summary>
        public int ApiHttpsPort
        {
            get => mApiHttpsPort;
            set
            {
                if (value != mApiHttpsPort)
                {
                    mApiHttpsPort = value;
                    OnPropertyChanged("ApiHttpsPort");
                }
            }
        }

        public bool UseServiceForDbCalls
        {
            get => mUseServiceForDbCalls;
            set
            {
                if (value != mUseServiceForDbCalls)
                {
                    mUseServiceForDbCalls = value;
                    OnPropertyChanged("UseServiceForDbCalls");
                }
            }
        }

        public bool DisableAttachments
        {
            get => mDisableAttachments;
            set
            {
                if (value != mDisableAttachments)
                {
                    mDisableAttachments = value;
                    OnPropertyChanged("DisableAttachments");
                }
            }
        }

        public bool DisableGZipStreaming
        {
            get => mDisableGZipStreaming;
            set
            {
                if (value != mDisableGZipStreaming)
                {
                    mDisableGZipStreaming = value;
                    OnPropertyChanged("DisableGZipStreaming");
                }
            }
        }
        
        public bool DisableBinaryFormatterStreaming
        {
            get => mDisableBinaryFormatterStreaming;
            set
            {
                if (value != mDisableBinaryFormatterStreaming)
                {
                    mDisableBinaryFormatterStreaming = value;
                    OnPropertyChanged("DisableBinaryFormatterStreaming");
                }
            }
        }

        /// <summary>
        /// Unlike the properties above, this setter has no equality check, so every assignment
        /// raises a notification, even one with the same value; the following device, worker-thread
        /// and dashboard properties behave the same way.
        /// </summary>
        public bool DeviceCallbackDisableThrottle
        {
            get => mDeviceCallbackDisableThrottle;
            set
            {
                mDeviceCallbackDisableThrottle = value;
                OnPropertyChanged("DeviceCallbackDisableThrottle");
            }
        }

        public int DeviceCallbackProcessCallbackQueueMethod
        {
            get => mDeviceCallbackProcessCallbackQueueMethod;
            set
            {
                mDeviceCallbackProcessCallbackQueueMethod = value;
                OnPropertyChanged("DeviceCallbackProcessCallbackQueueMethod");
            }
        }

        /// <summary>
        /// No range check; 0 or a negative number is stored as given.
        /// </summary>
        public int DeviceCallbackMaxDbConnections
        {
            get => mDeviceCallbackMaxDbConnections;
            set
            {
                mDeviceCallbackMaxDbConnections = value;
                OnPropertyChanged("DeviceCallbackMaxDbConnections");
            }
        }

        /// <summary>
        /// No range check; stored as given.
        /// </summary>
        public int DeviceCallbackPendingUpdateReadBatchSize
        {
            get => mDeviceCallbackPendingUpdateReadBatchSize;
            set
            {
                mDeviceCallbackPendingUpdateReadBatchSize = value;
                OnPropertyChanged("DeviceCallbackPendingUpdateReadBatchSize");
            }
        }

        /// <summary>
        /// No range check; stored as given.
        /// </summary>
        public int DeviceUpdateMaxDbConnections
        {
            get => mDeviceUpdateMaxDbConnections;
            set
            {
                mDeviceUpdateMaxDbConnections = value;
                OnPropertyChanged("DeviceUpdateMaxDbConnections");
            }
        }

        /// <summary>
        /// No range check; stored as given.
        /// </summary>
        public int MinWorkerThreads
        {
            get => mMinWorkerThreads;
            set
            {
                mMinWorkerThreads = value;
                OnPropertyChanged("MinWorkerThreads");
            }
        }

        /// <summary>
        /// The setter stores the value without clamping, so values outside 3..600 can be held here;
        /// only CoerceDashboardRefreshDelaySeconds applies the bounds.
        /// </summary>
        public int DashboardRefreshDelaySeconds
        {
            get => mDashboardRefreshDelaySeconds;

            set
            {
                mDashboardRefreshDelaySeconds = value;
                OnPropertyChanged("DashboardRefreshDelaySeconds");
            }
        }

        /// <summary>
        /// Maps an input into the allowed range, treating 0 as unset. Examples: 0 gives 10, 2 gives
        /// 3, -5 gives 3, 45 gives 45, 700 gives 600. Only a nonzero value below 3 is raised, so 0
        /// never becomes 3.
        /// </summary>
        public static int CoerceDashboardRefreshDelaySeconds(int value)
        {
            // By default, seed the dashboard refresh time if this is a fresh SP file
            if (value == 0)
                value = DASHBOARD_REFRESH_DELAY_SEC_DEFAULT;
            else if (value < DASHBOARD_REFRESH_DELAY_SEC_MIN)
                value = DASHBOARD_REFRESH_DELAY_SEC_MIN;
            else if (value > DASHBOARD_REFRESH_DELAY_SEC_MAX)
                value = DASHBOARD_REFRESH_DELAY_SEC_MAX;
            // Values already in 3..600 come back unchanged.
            return value;
        }

        /// <summary>
        /// Switching off leaves AutoClearHistoryDays as it was.
        /// </summary>
        public bool IsAutoClearHistoryEnabled
        {
            get => mIsAutoClearHistoryEnabled;

            set
            {
                if (mIsAutoClearHistoryEnabled != value)
                {
                    mIsAutoClearHistoryEnabled = value;

                    // Runs only on a false-to-true change, because the field was assigned just
                    // above.
                    if (mIsAutoClearHistoryEnabled) // true
                    {
                        const int DEFAULT_AUTO_CLEAR_HISTORY_DAYS = 365;
                        // Example: days 0 with the flag turned on becomes 365; days 30 stays 30.
                        // Seeding goes through the AutoClearHistoryDays setter, so its
                        // notification comes first.
                        if (AutoClearHistoryDays == 0)
                        {
                            AutoClearHistoryDays = DEFAULT_AUTO_CLEAR_HISTORY_DAYS;
                        }
                    }

                    OnPropertyChanged("IsAutoClearHistoryEnabled");
                }
            }
        }

        /// <summary>
        /// No range check; 0 or a negative count is stored as given, and 0 is reseeded only the
        /// next time the flag switches on.
        /// </summary>
        public int AutoClearHistoryDays
        {
            get => mAutoClearHistoryDays;

            set
            {
                if (mAutoClearHistoryDays != value)
                {
                    mAutoClearHistoryDays = value;
                    OnPropertyChanged("AutoClearHistoryDays");
                }
            }
        }

        /// <summary>
        /// Same seeding as IsAutoClearHistoryEnabled, applied to AutoClearArchiveImageDays.
        /// </summary>
        public bool IsAutoClearArchiveImagesEnabled
        {
            get => mIsAutoClearArchiveImagesEnabled;

            set
            {
                if (mIsAutoClearArchiveImagesEnabled != value)
                {
                    mIsAutoClearArchiveImagesEnabled = value;

                    if (mIsAutoClearArchiveImagesEnabled) // true
                    {
                        const int DEFAULT_AUTO_CLEAR_ARCHIVE_IMAGE_DAYS = 365;
                        // Example: days 0 with the flag turned on becomes 365; any nonzero count
                        // is kept.
                        if (AutoClearArchiveImageDays == 0)
                        {
                            AutoClearArchiveImageDays = DEFAULT_AUTO_CLEAR_ARCHIVE_IMAGE_DAYS;
                        }
                    }

                    OnPropertyChanged("IsAutoClearArchiveImagesEnabled");
                }
            }
        }

        /// <summary>
        /// No range check; stored as given.
        /// </summary>
        public int AutoClearArchiveImageDays
        {
            get => mAutoClearArchiveImageDays;

            set
            {
                if (mAutoClearArchiveImageDays != value)
                {
                    mAutoClearArchiveImageDays = value;
                    OnPropertyChanged("AutoClearArchiveImageDays");
                }
            }
        }

        /// <summary>
        /// Gets the https service connection parameters of this prefs object.
        /// </summary>
        /// <returns>A new <see cref="ServiceConnectionParameters"/> containing all relevant Https info for this config file.</returns>
        public ServiceConnectionParameters GetHttpsServiceConnectionParameters()
        {
            // The fixed true and the two path arguments define what this returns. When an override
            // flag is set and its path is null, an empty string is passed instead, so "overridden
            // but blank" stays different from null; when a flag is clear, null is passed whatever
            // path is stored.
            return new ServiceConnectionParameters(
                ServiceHttpsHostName,
                ServiceHttpsPort,
                true,
                IsHttpsServicePathOverridden ? (HttpsServicePath ?? string.Empty) : null, // null tells Service Model to use default
                IsHttpsStreamingPathOverridden ? (HttpsStreamingPath ?? string.Empty) : null); // null tells Service Model to use default
        }
        
        #region ILoggable

        /// <summary>
        /// Builds the text with one line per group of related settings. No password property is
        /// written. Null strings show as nothing after the "=", because string concatenation and
        /// interpolation both turn null into an empty string.
        /// </summary>
        public string LogInfo()
        {
            var info = new System.Text.StringBuilder();

             // The header line comes first, then the settings lines in a fixed order.
             info.AppendLine("ServicePreferences");
            // Uses literal names where later lines use nameof, so renaming either property does
            // not change the text written here.
            info.AppendLine("ServiceName = " + ServiceName  + "; " +
                      "WindowsServiceName = " + WindowsServiceName  + "; ");

            // Written on its own line, before the endpoint settings.
            info.AppendLine($"{nameof(IsServiceModelOverriddenByConfigFiles)} = {IsServiceModelOverriddenByConfigFiles}; ");
            // TCP flag and both TCP ports share one line.
            info.AppendLine($"{nameof(IsTcpServiceEnabled)} = {IsTcpServiceEnabled}; " +
                      $"{nameof(ServicePort)} = {ServicePort}; " +
                      $"{nameof(ServiceStreamingPort)} = {ServiceStreamingPort}; ");

            // All HTTPS settings share one line, including both paths, whether or not their
            // override flags are set.
            info.AppendLine($"{nameof(IsHttpsServiceEnabled)} = {IsHttpsServiceEnabled}; " +
                      $"{nameof(ServiceHttpsHostName)} = {ServiceHttpsHostName}; " +
                      $"{nameof(ServiceHttpsPort)} = {ServiceHttpsPort}; " +
                      $"{nameof(IsHttpsServicePathOverridden)} = {IsHttpsServicePathOverridden}; " +
                      $"{nameof(HttpsServicePath)} = {HttpsServicePath}; " +
                      $"{nameof(IsHttpsStreamingPathOverridden)} = {IsHttpsStreamingPathOverridden}; " +
                      $"{nameof(HttpsStreamingPath)} = {HttpsStreamingPath}; " +
                      $"{nameof(HttpsOverrideClientCert)} = {HttpsOverrideClientCert}; " +
                      $"{nameof(HttpsNETEndpointEnabled)} = {HttpsNETEndpointEnabled}; ");
            // Throttling flag and number share one line, so a stored number shows even when the
            // flag is off.
            info.AppendLine($"{nameof(IsServiceThrottlingOverriden)} = {IsServiceThrottlingOverriden}; " +
                      $"{nameof(ServiceThrottling)} = {ServiceThrottling}; ");


            // Database connection details; the database password properties are not part of this
            // line.
            info.AppendLine($"{nameof(DatabaseServer)} = {DatabaseServer}; " +
                      $"{nameof(DatabaseName)} = {DatabaseName}; " +
                      $"{nameof(DatabaseUser)} = {DatabaseUser}; " +
                      $"{nameof(DatabaseUseWindowsAuthentication)} = {DatabaseUseWindowsAuthentication}; ");
            // Includes AdminDatabaseUser but not AdminDatabasePassword.
            info.AppendLine($"{nameof(UseServiceForDbCalls)} = {UseServiceForDbCalls}; " +
                      $"{nameof(AdminDatabaseUser)} = {AdminDatabaseUser}; ");
            // Uses a literal name like the ServiceName line; prints nothing after "=" when the
            // path is null.
            info.AppendLine("FileServerPath = " + FileServerPath  + "; ");

            // API HTTP flag and port share one line; API HTTPS follows on the next line.
            info.AppendLine($"{nameof(IsApiHttpEnabled)} = {IsApiHttpEnabled}; " +
                      $"{nameof(ApiHttpPort)} = {ApiHttpPort}; ");
            info.AppendLine($"{nameof(IsApiHttpsEnabled)} = {IsApiHttpsEnabled}; " +
                      $"{nameof(ApiHttpsPort)} = {ApiHttpsPort}; ");
            // Each of these switches and device tuning values gets its own line.
            info.AppendLine($"{nameof(DisableAttachments)} = {DisableAttachments}; " );
            info.AppendLine($"{nameof(DisableGZipStreaming)} = {DisableGZipStreaming}; ");
            info.AppendLine($"{nameof(DisableBinaryFormatterStreaming)} = {DisableBinaryFormatterStreaming}; ");
            info.AppendLine($"{nameof(DeviceCallbackDisableThrottle)} = {DeviceCallbackDisableThrottle}; ");
            info.AppendLine($"{nameof(DeviceCallbackProcessCallbackQueueMethod)} = {DeviceCallbackProcessCallbackQueueMethod}; ");
            info.AppendLine($"{nameof(DeviceCallbackMaxDbConnections)} = {DeviceCallbackMaxDbConnections}; ");
            info.AppendLine($"{nameof(DeviceCallbackPendingUpdateReadBatchSize)} = {DeviceCallbackPendingUpdateReadBatchSize}; ");
            info.AppendLine($"{nameof(DeviceUpdateMaxDbConnections)} = {DeviceUpdateMaxDbConnections}; ");

            // Logged as stored; nothing here checks it.
            info.AppendLine($"{nameof(MinWorkerThreads)} = {MinWorkerThreads}; ");

            // Flag and day count share one line, so a count shows even when clearing is off.
            info.AppendLine($"{nameof(IsAutoClearHistoryEnabled)} = {IsAutoClearHistoryEnabled}; " +
                      $"{nameof(AutoClearHistoryDays)} = {AutoClearHistoryDays}; ");

            // Same layout as the history line.
            info.AppendLine($"{nameof(IsAutoClearArchiveImagesEnabled)} = {IsAutoClearArchiveImagesEnabled}; " +
                      $"{nameof(AutoClearArchiveImageDays)} = {AutoClearArchiveImageDays}; ");

            // Logs the stored value, which may lie outside the range
            // CoerceDashboardRefreshDelaySeconds enforces.
            info.AppendLine($"{nameof(DashboardRefreshDelaySeconds)} = {DashboardRefreshDelaySeconds}; ");

            // Every line ends with a newline from AppendLine, including the last.
            return info.ToString();
        }

        #endregion ILoggable
    }
}
