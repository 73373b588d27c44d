/*
 * Builds the startup result for a device GUI process: it claims a per-executable named mutex, sets
 * the working directory and, on a first run, the file locations and log, then reads config
 * overrides and lets CustomInit fill in parameters and config, by default from the SQLite device
 * database. Failures are recorded in InitializationError rather than thrown, and any later step
 * that sees an error skips CustomInit. Parameters, Config and ConfigOverrides are then backfilled
 * with defaults, so callers can rely on all three being set even on failure. After that the UI
 * culture is applied, hardware and GUI type are derived from the serial number when one was
 * loaded, and network and time diagnostics are logged. Subclasses supply the platform logging and
 * culture steps.
 */
using Database;
using Database.Getters;
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Reflection;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// Subclasses call Initialize and act on the returned results; the base class keeps no state of
    /// its own between calls.
    /// </summary>
    public abstract class AbstractDeviceInitializer
    {
        #region Abstracts For Platform Specific Implementation...

            /// <summary>
            /// Receives the serial number loaded by CustomInit, or null when nothing was loaded,
            /// because Initialize calls it before the default parameters are filled in.
            /// </summary>
            protected abstract void OsSpecificLogging(string deviceSerialNumber);
            /// <summary>
            /// Called with the language from the final config, which by then is either loaded or
            /// the default config.
            /// </summary>
            protected abstract void SetUiCulture(Languages language);

        #endregion

        #region Virtuals For Platform Specific Implementation...

            /// <summary>
            /// The default path opens the device database; an override that doesn't call the base
            /// leaves Parameters and Config null, and Initialize then substitutes defaults.
            /// </summary>
            protected virtual void CustomInit(DeviceInitializerResults inProcessResults)
            {
                InitWithDatabase(inProcessResults);
            }

        #endregion

        #region Implementation...

        /// <summary>
        /// Returns a results object on every path; callers must check InitializationError. A
        /// supplied mutex is used as is and skips acquisition.
        /// </summary>
        protected DeviceInitializerResults Initialize(ApplicationTypes applicationType, DeviceHardwareTypes expectedDeviceHardwareType,
            bool isReinit, Mutex mutex = null)
        {
            var initResults = new DeviceInitializerResults
            {
                ApplicationType = applicationType,
                GuiType = GuiTypesExtensions.GetGuiTypeFromDeviceHardwareType(expectedDeviceHardwareType)
            };

            // Makes relative paths resolve against the application folder rather than whatever
            // folder the process was launched from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // Named after the executable file, so two copies of the same executable in one session
            // collide while different executables don't.
            var mutexName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            initResults.ProgramMutex = mutex ?? AcquireMutex(mutexName);
            // A null mutex covers both another instance holding the name and any failure creating
            // it; both report AlreadyRunning and return before logging or database work.
            if (initResults.ProgramMutex == null)
            {
                initResults.Parameters = GetDefaultDeviceParameters();
                initResults.Config = GetDefaultDeviceConfig();
                initResults.InitializationError = new ToolControlException(new ConditionInfo(ConditionCodes.AlreadyRunning,
                    ConditionLocations.AcquireMutex_DeviceInit), null);
                return initResults;
            }
            
            // On reinit the locator setup and log initialization are skipped and only a marker
            // line is written.
            if (isReinit)
            {
                Log.Write("--- Reinitialize requested ---");
            }
            else
            {
                // initialize this before initializing command line options b/c some options may be dependent on this being correctly set...
                try
                {
                    FileTypesLocator.ConfigForDevice();
                }
                catch (ToolControlException e)
                {
                    initResults.InitializationError = e;
                }
                catch (Exception e)
                {
                    initResults.InitializationError =
                        new ToolControlException(
                            new ConditionInfo(ConditionCodes.General, ConditionLocations.ConfigFileLocatorInit, e.Message));
                }

                //Bug 6014: Log startup details here...
                try
                {
                    // Runs even when locator setup failed, and if it also fails its error replaces
                    // the earlier one, so only the last error survives.
                    InitializeLog();
                }
                catch (UnauthorizedAccessException e)
                {
                    initResults.InitializationError = new ToolControlException(
                        new ConditionInfo(ConditionCodes.InsufficientFilePrivileges, ConditionLocations.InitializeApp,
                            e.Message));
                    Log.Write(e);
                }
                catch (Exception e)
                {
                    initResults.InitializationError =
                        new ToolControlException(new ConditionInfo(ConditionCodes.General, ConditionLocations.InitializeApp, e.Message));
                    Log.Write(e);
                }
            }

            if (FileTypesLocator.ProgramDataFolderOverride != null)
                Log.Write(string.Format("Program data folder override is {0}", FileTypesLocator.ProgramDataFolderOverride));
            else
                Log.Write("Using standard program data folder path");

            // Read whatever the earlier outcome was; a null result is replaced with an empty
            // settings object further down.
            initResults.ConfigOverrides = DeviceConfigOverrideFileSettings.GetFromFile();

            // don't do this step if there was an error above...
            if (initResults.InitializationError == null)
            {
                // CustomInit is skipped on any earlier error, so the database is never opened when
                // the locator or log setup failed.
                CustomInit(initResults);
            }

            // do this last so the correct serial number will be logged
            OsSpecificLogging(initResults?.Parameters?.SerialNumber);

            // These fallbacks guarantee non-null Parameters, Config and ConfigOverrides on return,
            // which the culture and serial-number steps below depend on.
            if (initResults.Parameters == null)
            {
                Log.Write(Log.Type.Warning, "using DEFAULT device parameters");
                initResults.Parameters = GetDefaultDeviceParameters();
            }

            if (initResults.Config == null)
            {
                Log.Write(Log.Type.Warning, "using DEFAULT device config");
                initResults.Config = GetDefaultDeviceConfig();
            }

            if (initResults.ConfigOverrides == null)
            {
                Log.Write(Log.Type.Warning, "using DEFAULT config overrides");
                initResults.ConfigOverrides = new DeviceConfigOverrideFileSettings();
            }

            // Initialize CurrentUICulture...
            SetUiCulture(initResults.Config.Language);

            // If a valid SN is successfully read from the database, use it to initialize the device type for the embedded platforms, otherwise we
            // use the command line interface expected hardware type which is based on the gui type initialzed on startup and unlikly to change.
            if (initResults.Parameters.SerialNumber == null)
            {
                // No serial number was loaded, so the hardware type passed in by the caller is
                // used and GuiType keeps the value derived from it.
                initResults.Parameters.HardwareConfig = expectedDeviceHardwareType;
            }
            else
            {
                // With a serial number, both the hardware and battery configuration come from
                // decoding it, and GuiType is recomputed from its location type, replacing the
                // value set at the top.
                AssignDeviceInfoFromSerialNumber(initResults.Parameters.SerialNumber, initResults.Parameters);
                // Bug 10406 - update the gui type based on the location type from the serial number
                var info = SerialNumberValidator.GetDeviceInfoFromSerialNumber(initResults.Parameters.SerialNumber);
                initResults.GuiType = GuiTypesExtensions.GetGuiTypeFromLocationType(info.Type);
            }

            // Written after all fallbacks so the log shows the values the application will
            // actually run with.
            Log.Write(initResults.LogInfo());
            Log.Write($"Initial time status dump:{Environment.NewLine}{NetworkHelper.GetTimeInfoOutput()}");
            Log.Write($"Initial network status dump:{Environment.NewLine}{NetworkHelper.GetIpConfigOutput()}");
            Log.Write($"Initial wireless status dump:{Environment.NewLine}{NetworkHelper.GetWirelessConfigOutput(true)}");
            NetworkHelper.LogSystemInfo();

            return initResults;
        }

        private enum DbInitResults
        {
            Success,
            SqlServerNotRunning,
            CouldNotReadDbPassword,
            CouldNotConnectToDb,
            DbCorrupted,
            DbNotExists
        }

        /// <summary>
        /// Overwrites only the battery and hardware configuration fields of the given parameters;
        /// other fields are left as they were.
        /// </summary>
        public static void AssignDeviceInfoFromSerialNumber(string serialNumber, WcfDeviceParameters parameters)
        {
            var info = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);
            parameters.RechargeableHardwareConfig = info.BatteryConfig;
            parameters.HardwareConfig = info.Type.GetDeviceHardwareType(info.IsEmulator);
        }

        #region Device Log Initialization...
        /// <summary>
        /// The log directory is created if missing before logging is pointed at it; an access
        /// failure here reaches Initialize as InsufficientFilePrivileges.
        /// </summary>
        protected void InitializeLog()
        {
            var deviceLogLocator = new FileTypesLocator(FileTypes.DeviceLog, false);
            deviceLogLocator.CreateDirectoryIfDoesNotExist();

            LogExtensions.InitializeLog(deviceLogLocator.Directory);
        }
        #endregion

        #region Handle mutex
        /// <summary>
        /// The Local\ prefix scopes the name to the current session. The mutex is not initially
        /// owned, because its existence alone marks the running instance. When createdNew is false
        /// another holder exists, so null is returned; any exception is logged and also gives null.
        /// </summary>
        private Mutex AcquireMutex(string mutexName)
        {
            try
            {
                Console.WriteLine(@"Acquiring mutex for " + mutexName);
                var mutex = new Mutex(false, @"Local\" + mutexName, out var createdNewMutex);

                return (createdNewMutex) ? mutex : null;
            }
            catch (Exception e)
            {
                Log.Write(e);
                return null;
            }
        }
        #endregion

        #region Get Mutex

        /// <summary>
        /// Only the first line of the file is read; a missing file, an empty first line or any read
        /// error all give null.
        /// </summary>
        private string ServiceAccessBackupFromFile()
        {
            try
            {
                const FileTypes fileType = FileTypes.ServiceAccessBackup;
                var locator = new FileTypesLocator(fileType, false);
                using (var stream = new StreamReader(locator.FullPath))
                {
                    var contents = stream.ReadLine();

                    if (string.IsNullOrEmpty(contents))
                    {
                        Log.Write(Log.Type.Warning, "Backup service access file is empty");
                        return null;
                    }

                    return contents;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            return null;
        }

        /// <summary>
        /// Builds a fresh object on each call, starting locked with no serial number, so Initialize
        /// falls back to the expected hardware type; HeartbeatTime is the UTC time of the call.
        /// </summary>
        public static WcfDeviceParameters GetDefaultDeviceParameters()
        {
            const int defaultLockDelayCount = 5000;
            const int defaultUnlockDelayCount = 5000;

            return new WcfDeviceParameters
            {
                SerialNumber = null,
                ServiceConnectionParams = new ServiceConnectionParameters(),
                FileSyncTimeStamp = null,
                HardwareConfig = DeviceHardwareTypes.Undefined,
                LockDelayCount = defaultLockDelayCount,
                Locked = true,
                ProperShutdown = true,
                HeartbeatTime = DateTime.UtcNow,
                LoggedInEmployeeId = null,
                RechargeableHardwareConfig = BatteryControlConfig.Unknown,
                RfidDiagnosticTag = null,
                ServiceLockoutFailedAttempts = 0,
                UnlockDelayCount = defaultUnlockDelayCount,
                CameraRgbLock = false,
                MacAddresses = null,
                ServiceParameters = new WcfServiceParameters()
            };
        }

        public static WcfConfig GetDefaultDeviceConfig()
        {
            // -1 is the same location id InitWithDatabase uses when no device row matches the
            // serial number.
            return WcfConfig.GetDefault(-1);
        }
        #endregion

        #region Handle recv running init

        /// <summary>
        /// Checks the database file, then runs schema updates, validates and loads device
        /// parameters, and loads the config applied to the device's location, all over one
        /// connection. Only ToolControlExceptions are caught, and on any failure the results keep
        /// whatever fields were set before it.
        /// </summary>
        private void InitWithDatabase(DeviceInitializerResults initResults)
        {
            DbConnectionStringBuilder dbConnectionString;

            var success = true;
            var initResult = DbInitSQLITE(out dbConnectionString);

            // Any non-Success code is stored as the initialization error and the update and load
            // steps are skipped.
            if (initResult != ConditionCodes.Success)
            {
                success = false;
                Log.Write(Log.Type.Error, $"Could not initialize db, aborting init: {initResult}");
                initResults.InitializationError = new ToolControlException(new ConditionInfo(initResult, ConditionLocations.DbConnectionInit), null);
            }
            else
            {
                initResults.DbConnectionString = dbConnectionString;
            }

            if (success)
            {
                try
                {
                    // The wrapper tags failures with DbConnectionInit so they arrive as
                    // ToolControlExceptions for the catch below.
                    SqlErrorCatcher.SqlToToolControlWrapper(() =>
                    {
                        // Schema updates run before the parameter tables are read, so the reads
                        // below see the updated layout.
                        new DbUpdater(dbConnectionString, false).DbUpdate();

                        using (var conn = DalFactory.GetDbConnection(dbConnectionString))
                        {
                            conn.Open();

                            var deviceParamsDal = new Database.Update.DeviceParametersDb(conn);

                            Log.Write("Validating device parameters");
                            deviceParamsDal.ValidateDeviceParameters();

                            Log.Write("Loading device parameters");
                            initResults.Parameters = deviceParamsDal.GetDeviceParameters();

                            Log.Write("Loading device config");
                            // A null serial number is looked up as an empty key; if no device row
                            // is found the location id becomes -1 and the config for -1 is
                            // requested.
                            var locationId = new WcfDeviceGetter(conn).GetByPrimaryKey(initResults.Parameters?.SerialNumber ?? "")?.InventoryLocationId ?? -1;
                            initResults.Config = new WcfConfigGetter(conn).GetAppliedConfigForLocationId(locationId);
                        }

                    }, ConditionLocations.DbConnectionInit);
                }
                catch (ToolControlException te)
                {
                    success = false;
                    initResults.InitializationError = te;
                }
            }
        }

        /// <summary>
        /// Switches DalFactory to SQLite globally, which affects every later DalFactory call in the
        /// process. It then confirms the database file exists and runs SQLite's integrity check. It
        /// returns Success, DeviceDatabaseDoesNotExist or DeviceDatabaseCorrupted.
        /// </summary>
        private ConditionCodes DbInitSQLITE(out DbConnectionStringBuilder dbConnectionString)
        {
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLite;

            dbConnectionString = DalFactory.CreateSqliteFileDatabaseConnectionString("Device");

            var locator = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.Database, FileName = "Device" }, null, false);

            var filePath = locator.FullPath;

            // Existence is checked through the file locator before any connection is opened, so a
            // missing file is reported as its own code rather than as a failed integrity check.
            if (!File.Exists(filePath))
            {
                Log.Write(Log.Type.Error, "Database file does not exist: " + filePath);
                return ConditionCodes.DeviceDatabaseDoesNotExist;
            }

            try
            {
                Log.Write("Checking database integrity");
                using (var conn = DalFactory.GetDbConnection(dbConnectionString))
                {
                    conn.Open();
                    using (var cmd = DalFactory.GetDbCommand("PRAGMA integrity_check", conn))
                    {
                        // integrity_check returns a single row reading ok when the database is
                        // sound; otherwise the first row holds the first problem found, and any
                        // other text counts as corruption.
                        var result = (string) cmd.ExecuteScalar();
                        Log.Write(result);
                        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                        {
                            return ConditionCodes.DeviceDatabaseCorrupted;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Error, $"Database integrity check failed:{Environment.NewLine}{e}");
                return ConditionCodes.DeviceDatabaseCorrupted;
            }

            return ConditionCodes.Success;
        }

        #endregion
        #endregion
    }
}
