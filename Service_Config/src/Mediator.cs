namespace Service_Config
{
    using Common;
    using Common.EventAggregator;
    using Common.EventAggregator.Events;
    using ToolControlOperations;
    using ToolControlService.FileManagement;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.FileTransfer;
    using Service_Config.UserControls;

    /// <summary>
    /// Mediator
    /// </summary>
    public class Mediator : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Gets the screen manager.
        /// </summary>
        /// <value>The screen manager.</value>
        public ScreenManager TheScreenManager { get; private set; }

        /// <summary>
        /// Gets the event manager.
        /// </summary>
        /// <value>The event manager.</value>
        public IEventAggregator EventManager { get; } = new EventAggregator(new DispatcherWindowsFramework());

        /// <summary>
        /// Initializes a new instance of the <see cref="Mediator"/> class.
        /// </summary>
        public Mediator()
        {
            // Note: ScreenManager is initialized in Initialize()
        }

        /// <summary>
        /// Initializes the ViewModel properties. This method should
        /// run after the main window is showing and it runs on the UI thread.
        /// </summary>
        public void Initialize()
        {
            // Preferences are read first because the locator is configured from them, and the log
            // directory below is resolved through that locator.
            ServicePreferencesFileManager config = new ServicePreferencesFileManager();
            ServicePreferences prefs = config.GetFromFile();
            
            // FileManager "Service" uses regular deployment path.
            FileTypesLocator.ConfigForServiceOrServiceConfig(prefs, false, "Service");

            // Initialize Log Early.
            string logDirectory = new FileTypesLocator(FileTypes.ServiceLog).Directory;
            // Logging must start only after the locator is configured, or the log directory would
            // not reflect the override in the preferences.
            ToolControlSystem.LogExtensions.InitializeLog(logDirectory);

            // Now that we have a local log, log whether we're using the program data folder override.
            if (FileTypesLocator.ProgramDataFolderOverride != null)
                Log.Write($"Program data folder override is {FileTypesLocator.ProgramDataFolderOverride}");
            else
                Log.Write("Using standard program data folder path");

            // The screen manager receives the same file manager and preferences instance that was
            // read above. The property change is raised by hand because the window's DataContext
            // is already bound when this runs.
            TheScreenManager = new ScreenManager(EventManager, config, prefs);
            OnPropertyChanged("TheScreenManager");
        }

        /// <summary>
        /// TheScreenManager is null if Initialize never ran or threw before this point, so the null
        /// check lets closing still work.
        /// </summary>
        public void Dispose()
        {
            TheScreenManager?.Dispose();
        }
    }
}
