/*
 * Backs the service info screen. It shows the Windows service status, starts and stops the
 * service, and puts a confirmation dialog in front of the two HTTPS switches. Status is read
 * through ServiceController using SERVICE_DISPLAY_NAME and kept as text in ServiceStatus, which
 * every command overwrites. The Intercept properties sit between the view and the preferences:
 * turning HTTPS on the first time launches a warning overlay, and the preference is written only
 * if the user continues. PreferencesChanged re-raises their notifications. The static status
 * helpers are also used by the diagnostics screen.
 */
using Common;
using GuiShared;
using GuiShared.ViewModels;
using System.ServiceProcess;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;

namespace Service_Config.UserControls
{
    public class InfoVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        /// <summary>
        /// Passed to every ServiceController this class creates, for reading status and for start
        /// and stop.
        /// </summary>
        public const string SERVICE_DISPLAY_NAME = "Tool Control System Service";

        /// <summary>
        /// Once set, later switch changes write straight to the preferences without asking again.
        /// These flags belong to this instance only.
        /// </summary>
        private bool mHttpsWarningAlreadyAccepted = false;
        private bool mApiHttpsWarningAlreadyAccepted = false;

        public IServiceConfigScreenManager Manager { get; }
        public bool IsHttpsServiceEnabledIntercept
        {
            get { return Manager.Preferences?.IsHttpsServiceEnabled ?? false; }
            // The value is written directly when the warning was already accepted or HTTPS is
            // currently on, which covers turning it off. Otherwise the value isn't written at all:
            // the dialog decides, and only Continue stores true. Example: with HTTPS off and
            // nothing accepted yet, setting true shows the dialog, and Cancel leaves the
            // preference false.
            set
            {
                if (mHttpsWarningAlreadyAccepted || Manager.Preferences.IsHttpsServiceEnabled)
                {
                    Manager.Preferences.IsHttpsServiceEnabled = value;
                }
                else
                {
                    new DialogOverlayVM(GUIStrings.EnableHttpsServiceWarning, Manager, result =>
                    {
                        if (result)
                        {
                            mHttpsWarningAlreadyAccepted = true;
                            Manager.Preferences.IsHttpsServiceEnabled = true;
                        }
                    }, GUIStrings.Continue, GUIStrings.Cancel).Launch();
                }
            }
        }

        public bool IsApiHttpsEnabledIntercept
        {
            // Follows the same pattern as the service HTTPS switch, but its flag is not seeded in
            // the constructor. The dialog therefore appears the first time this instance turns the
            // API setting on from off.
            get { return Manager.Preferences?.IsApiHttpsEnabled ?? false; }
            set
            {
                if (mApiHttpsWarningAlreadyAccepted || Manager.Preferences.IsApiHttpsEnabled)
                {
                    Manager.Preferences.IsApiHttpsEnabled = value;
                }
                else
                {
                    new DialogOverlayVM(GUIStrings.EnableHttpsServiceWarning, Manager, result =>
                    {
                        if (result)
                        {
                            mApiHttpsWarningAlreadyAccepted = true;
                            Manager.Preferences.IsApiHttpsEnabled = true;
                        }
                    }, GUIStrings.Continue, GUIStrings.Cancel).Launch();
                }
            }
        }

        public InfoVM(IServiceConfigScreenManager mgr)
        {
            Manager = mgr;

            // If the HTTPS service was already enabled when the screen was built, turning it off
            // and on again won't prompt.
            mHttpsWarningAlreadyAccepted = Manager.Preferences.IsHttpsServiceEnabled;

            // Reads the status right away. ServiceController.Status throws when no service with
            // that name is installed, and the exception would escape the constructor.
            ServiceStatus = RefreshServiceStatus().ToString();

            var startServiceCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ToolControlSystem.Enums.ConditionLocations.ViewModelStartService, HandlerType.CallingThread);
            startServiceCommand.CanExecuteDelegate = x => true;
            // Start and stop both block the calling thread until SetServiceState returns, for up
            // to its 12-second wait.
            startServiceCommand.ExecuteDelegate = x => { ServiceStatus = SetServiceState(SERVICE_DISPLAY_NAME, true, Manager).ToString(); };
            StartServiceCommand = startServiceCommand;

            var stopServiceCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ToolControlSystem.Enums.ConditionLocations.ViewModelStopService, HandlerType.CallingThread);
            stopServiceCommand.CanExecuteDelegate = x => true;
            stopServiceCommand.ExecuteDelegate = x =>
            {
                ServiceStatus = SetServiceState(SERVICE_DISPLAY_NAME, false, Manager).ToString();
            };
            StopServiceCommand = stopServiceCommand;

            var refreshServiceStatusCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ToolControlSystem.Enums.ConditionLocations.ViewModelRefreshServiceStatus, HandlerType.CallingThread);
            refreshServiceStatusCommand.CanExecuteDelegate = x => true;
            refreshServiceStatusCommand.ExecuteDelegate = x =>
            {
                ServiceStatus = RefreshServiceStatus().ToString();
            };
            RefreshServiceStatusCommand = refreshServiceStatusCommand;
        }

        public ICommand StartServiceCommand { get; }

        public ICommand StopServiceCommand { get; }

        public ICommand RefreshServiceStatusCommand { get; }

        /// <summary>
        /// Uses a new controller on every call, so the status is read fresh rather than taken from
        /// a cached instance.
        /// </summary>
        public static ServiceControllerStatus RefreshServiceStatus()
        {
            var controller = new ServiceController(SERVICE_DISPLAY_NAME);
            var result = controller.Status;
            Log.Write("Tool Control System Service ServiceStatus: " + result);
            return result;
        }

        /// <summary>
        /// Only Running counts; a service that is starting or paused returns false.
        /// </summary>
        public static bool IsToolControlServiceRunning()
        {
            var toolControlServiceStatus = (new ServiceController(SERVICE_DISPLAY_NAME)).Status;
            return toolControlServiceStatus == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Issues Start or Stop only when the service isn't already in the target state, then waits
        /// up to 12 seconds for that state. WaitForStatus throws on timeout, so a slow service
        /// lands in the catch. Any failure is logged, an error overlay is shown through info, and
        /// Stopped is returned in place of a status read.
        /// </summary>
        public static ServiceControllerStatus SetServiceState(string serviceName, bool isStart, IDisplayManagerInfo info)
        {
            Log.Write("User input: " + (isStart ? "start" : "stop") + " " + serviceName);
            try
            {
                var controller = new ServiceController(serviceName);
                var desiredStatus = isStart ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

                if (isStart)
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                    }
                }
                else
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                    }
                }

                controller.WaitForStatus(desiredStatus, System.TimeSpan.FromSeconds(12));

                var result = controller.Status;
                Log.Write(string.Format("{0} ServiceStatus: {1}", serviceName, result));
                return result;
            }
            catch (System.Exception ex)
            {
                Log.Write(ex.Message);
                new MessageOverlayVM(GUIStrings.Error, info).Launch();
                return ServiceControllerStatus.Stopped;
            }
        }

        private string mServiceStatus;
        public string ServiceStatus
        {
            get { return mServiceStatus; }
            set
            {
                mServiceStatus = value;
                OnPropertyChanged(nameof(ServiceStatus));
            }
        }

        bool mIsChanged;
        public bool IsChanged
        {
            get { return mIsChanged; }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                }
            }
        }

        public string SoftwareVersion { get { return "9.18.1.0403"; } }

        /// <summary>
        /// A null name refreshes both switches; a matching name refreshes only that one. This lets
        /// the checkboxes pick up preference changes when the manager reports them.
        /// </summary>
        public void PreferencesChanged(string propertyName)
        {
            if (propertyName == null || propertyName == nameof(Manager.Preferences.IsHttpsServiceEnabled))
            {
                this.OnPropertyChanged(nameof(IsHttpsServiceEnabledIntercept));
            }

            if (propertyName == null || propertyName == nameof(Manager.Preferences.IsApiHttpsEnabled))
            {
                this.OnPropertyChanged(nameof(IsApiHttpsEnabledIntercept));
            }
        }
    }
}
