/*
 * Runs the tool control service as a Windows service whose constructor does all of the startup
 * work. It loads preferences, initializes logging, takes a named mutex tied to the database, and
 * makes sure the generated WCF configuration files are current. If any file had to be rewritten,
 * the process schedules its own exit so that a restart picks up the new configuration. Otherwise
 * it creates the mediator, opens the WCF host for SystemService and, when licensed, starts the
 * HTTP and HTTPS web services. Any startup exception is logged, flushed and rethrown.
 */
namespace ToolControlServiceHost
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceProcess;
    using System.Threading;
    using ToolControlOperations;
    using ToolControlService;
    using ToolControlService.FileManagement;
    using ToolControlSystem;
    using ToolControlSystem.FileTransfer;
    using Common;
    using Common.Timers;

    internal class ToolControlServiceHost : ServiceBase
    {
        /// <summary>
        /// Held in a static field for the life of the process, so the named mutex stays open and a
        /// second instance for the same database finds it already existing.
        /// </summary>
        private static Mutex mMutex;
        private static string mWindowsServiceName;

        private static void Main(string[] args)
        {
            Run(new ToolControlServiceHost());
        }

        public ToolControlServiceHost()
        {
            try
            {
                EventLog.Log = "Application";
                // The working directory becomes the executable's folder, so the relative config
                // file names used by ConfigFileUpdater land next to the program.
                Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                CanHandlePowerEvent = false;
                CanHandleSessionChangeEvent = false;
                CanPauseAndContinue = false;
                CanShutdown = true;
                CanStop = true;

                ServicePreferences preferences = null;
                Exception preferencesLoadException = null;

                try
                {
                    preferences = new ServicePreferencesFileManager().GetFromFile();
                    FileTypesLocator.ConfigForServiceOrServiceConfig(preferences, false, null);
                }
                catch (Exception ex)
                {
                    // The error is kept and rethrown only after the log is initialized, so the
                    // outer catch can write it.
                    preferencesLoadException = ex;
                }

                var logDirectory =
                    new FileTypesLocator(ToolControlSystem.Enums.FileTypes.Log, false).Directory;
                LogExtensions.InitializeLog(logDirectory);

                if (preferencesLoadException != null)
                {
                    throw preferencesLoadException;
                }

                if (FileTypesLocator.ProgramDataFolderOverride != null)
                {
                    Log.Write("Program data folder override is " + FileTypesLocator.ProgramDataFolderOverride);
                }
                else
                {
                    Log.Write("Using standard program data folder path");
                }

                Log.Write(preferences.LogInfo());

                mWindowsServiceName = preferences.WindowsServiceName;

                // Backslashes are replaced because a backslash in a kernel object name is only
                // allowed after the Local or Global prefix. For example, server A\B with database
                // C gives ToolControlServiceHostA_BC.
                var mutexName = ("ToolControlServiceHost" + preferences.DatabaseServer + preferences.DatabaseName).Replace(@"\", "_");
                bool mutexCreated;
                mMutex = new Mutex(false, @"Local\" + mutexName, out mutexCreated);

                // The mutex is created unowned; only whether the name already existed matters,
                // meaning another process in this session already holds it for the same database
                // server and name, and startup is then aborted.
                if (!mutexCreated)
                {
                    Log.Write(@"Could not acquire mutex Local\{0}", mutexName);
                    throw new Exception("Failed to acquire mutex");
                }

                Log.Write("Mutex acquired");

                // After a rewrite the host is not opened, since it would read the old
                // configuration; instead a one-shot timer exits the process after 10000 ms.
                if (ConfigFileUpdater.Update(preferences))
                {
                    Log.Write("Config File was updated. Starting timer to force exit (and restart if the service recovery is configured).");
                    new OneShotTimer(OnDelayedExitTimerExpired, 10000).Start();
                }
                else
                {
                    // The mediator is assigned to SystemService before the host opens and can
                    // create service instances.
                    InitializeMediator(preferences);
                    Log.Write("Mediator initialized");

                    var serviceHost = new ServiceHost(typeof(SystemService));
                    serviceHost.Open();
                    Log.Write("Service Host Opened");

                    // A missing license counts as not licensed.
                    var enableCustomerWebService = LicenseValidator.GetCurrent(false)?.CustomerApiEnabled ?? false;

                    if (enableCustomerWebService)
                    {
                        if (preferences.IsApiHttpEnabled)
                        {
                            // Each web service has its own try, so a failure on one port is logged
                            // without stopping the other or the WCF host.
                            try
                            {
                                Log.Write("Starting the API HTTP");
                                // ReSharper disable once ObjectCreationAsStatement
                                new WebService(preferences.ApiHttpPort, false);
                                Log.Write("API HTTP Opened");
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                        }

                        if (preferences.IsApiHttpsEnabled)
                        {
                            try
                            {
                                Log.Write("Starting the API HTTPS");
                                // ReSharper disable once ObjectCreationAsStatement
                                new WebService(preferences.ApiHttpsPort, true);
                                Log.Write("API HTTPS Opened");
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                        }
                    }
                    else
                    {
                        Log.Write("Customer API not licensed ... skipping API startups");
                    }
                }

            }
            catch (Exception startupException)
            {
                try
                {
                    Log.Write(startupException);
                    Log.Flush();
                }
                catch (Exception)
                {
                }

                // Rethrowing makes the service fail to start; errors while logging are swallowed
                // so they cannot replace this exception.
                throw;
            }
        }

        private void OnDelayedExitTimerExpired(AbstractTimer delayedExitTimer)
        {
            try
            {
                delayedExitTimer.Dispose();
                delayedExitTimer = null;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Flush before Environment.Exit, which ends the process without any further logging.
            Log.Flush();

            // Usually, ExitCode is not set on a service, but now we want to restart immediately, so...
            Environment.Exit(-1);
        }

        private void InitializeMediator(ServicePreferences preferences)
        {
            SystemService.mMediator = new Mediator(preferences, true);
        }

        private void InitializeComponent()
        {
            ServiceName = "ToolControlService";
        }
    }
}
