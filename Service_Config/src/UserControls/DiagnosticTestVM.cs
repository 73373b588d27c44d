/*
 * Builds an ordered list of diagnostic checks from the current preferences and runs them one after
 * another when the start command fires. The constructor and PreferencesChanged(null) rebuild the
 * list. Each entry wraps a static check that returns a ConditionInfo: license validation, the
 * database connection, whether the service is running, and, unless config files override the
 * service model, admin and streaming connections over TCP and/or HTTPS. RunTestsAsync resets every
 * result, runs the tests in list order, stops at the first failure, and sets Running while it
 * works. Running gates the start command, so a second run can't begin while one is in progress.
 */
using Common;
using GuiShared;
using GuiShared.Diagnostics;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using Service_Config.Database;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.ServiceInterface;
using ToolControlSystem.Wcf;

namespace Service_Config.UserControls
{
    public class DiagnosticTestVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        public string TitleText { get; } = GUIStrings.Diagnostics;

        public List<DiagnosticTest> TestList { get; }

        readonly IServiceConfigScreenManager mManager;
        /// <summary>
        /// Always true, so RunTestsAsync stops at the first failing test; the later tests keep the
        /// state that ResetTestResults gave them.
        /// </summary>
        readonly bool mStopAtFailure = true;

        public DiagnosticTestVM(IServiceConfigScreenManager mgr)
        {
            mManager = mgr;
            TestList = new List<DiagnosticTest>();
            // The list is filled before the commands are created. RefreshTestList leaves it empty
            // when Preferences is null, and a run then does nothing.
            RefreshTestList();

            StartTestCommand = new AsyncCommand(x => RunTestsAsync(), CanExecuteRunTests, ConditionLocations.ViewModelDiagnostics, mManager);


            var doneCommand = new AdvancedCommand(((IDisplayManagerBase)mgr).ErrorHandlerFactory, ConditionLocations.DiagnosticsButtonCount, HandlerType.CallingThread);
            // CanExecute is always false, so the done button stays disabled and the empty execute
            // delegate is never reached through the command.
            doneCommand.CanExecuteDelegate = x => false;
            doneCommand.ExecuteDelegate = x =>
            {
                //do nothing - disabled above
            };
            DoneCommand = doneCommand;
        }

        bool mRunning;
        /// <summary>
        /// Read by CanExecuteRunTests. Setting it only raises PropertyChanged, so RunTestsAsync
        /// also calls ThreadHelper.RefreshCommandCanExecute when it finishes.
        /// </summary>
        public bool Running
        {
            get { return mRunning; }
            set
            {
                mRunning = value;
                OnPropertyChanged(nameof(Running));
            }
        }

        public ICommand StartTestCommand { get; }

        public ICommand DoneCommand { get; }

        bool mIsChanged;
        public bool IsChanged
        {
            get { return mIsChanged; }
            set
            {
                mIsChanged = value;
                OnPropertyChanged(nameof(IsChanged));
            }
        }

        /// <summary>
        /// Only a null property name rebuilds the list; any named property change leaves the
        /// current tests in place.
        /// </summary>
        public void PreferencesChanged(string propertyName)
        {
            //handle when we collect info to run the tests in diagnostics
            if (propertyName == null)
            {
                RefreshTestList();
            }
        }

        void RefreshTestList()
        {
            // Clears and refills the same List instance that TestList exposes. List<T> raises no
            // change notifications, so a view sees the new tests only when it reads TestList
            // again.
            TestList.Clear();
            //add tests
            if (mManager.Preferences != null)
            {
                TestList.Add(new DiagnosticTest(GUIStrings.License, LicenseCheckTest));
                // The lambda adapts the manager-taking check to the parameterless form
                // DiagnosticTest receives, which matches the LicenseCheckTest method group.
                TestList.Add(new DiagnosticTest(GUIStrings.Database, () => DbConnectTest(mManager)));
                TestList.Add(new DiagnosticTest(GUIStrings.ServiceRunning, ServiceRunningTest));

                // Each enabled transport adds an admin-connection test and a streaming-port test.
                // With both transports enabled the list holds 3 + 2 + 2 = 7 tests; with one it
                // holds 5; when config files override the service model it holds 3.
                if (!mManager.Preferences.IsServiceModelOverriddenByConfigFiles)
                {
                    if (mManager.Preferences.IsTcpServiceEnabled)
                    {
                        TestList.Add(new DiagnosticTest(GUIStrings.ServiceConnection + ": " + GUIStrings.Tcp, () => ServicePortTest(mManager, false)));

                        TestList.Add(new DiagnosticTest(GUIStrings.StreamingPort + ": " + GUIStrings.Tcp, () => StreamServicePortTest(mManager, false)));
                    }

                    if (mManager.Preferences.IsHttpsServiceEnabled)
                    {
                        TestList.Add(new DiagnosticTest(GUIStrings.ServiceConnection + ": " + GUIStrings.Https, () => ServicePortTest(mManager, true)));

                        TestList.Add(new DiagnosticTest(GUIStrings.StreamingPort + ": " + GUIStrings.Https, () => StreamServicePortTest(mManager, true)));
                    }
                }
            }
        }

        /// <summary>
        /// Every test is reset first, so a test skipped after an earlier failure doesn't keep a
        /// result from a previous run. Each test is then awaited before the next one starts.
        /// </summary>
        async Task RunTestsAsync()
        {
            try
            {
                Log.Write("User input");
                Running = true;

                foreach (var test in TestList)
                {
                    test.ResetTestResults();
                }

                foreach (var test in TestList)
                {
                    await test.RunTest();
                    // A failure ends the run at once, so later tests, such as the connection tests
                    // after a failed service check, are not attempted.
                    if (mStopAtFailure && test.CurrentState == DiagnosticsTestStateValues.Fail)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Runs even if a test throws, so Running is cleared and the start button can
                // enable again.
                Running = false;
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        bool CanExecuteRunTests()
        {
            return !Running;
        }

        /// <summary>
        /// A missing license file yields LicenseRequired. Otherwise the file is read as LicenseInfo
        /// and validated against this machine's installation id, and the validator's code becomes
        /// the result.
        /// </summary>
        static ConditionInfo LicenseCheckTest()
        {
            var licFilePath = new FileTypesLocator(FileTypes.LicFile, false).FullPath;
            if (System.IO.File.Exists(licFilePath))
            {
                var info = XmlReaderSafe.ReadFromXmlFile<LicenseInfo>(licFilePath);
                var installationId = LicenseValidator.GetInstallationId(true);
                return new ConditionInfo(LicenseValidator.LicenseValidationCheck(info, installationId), ConditionLocations.LicenseCheckTest);
            }

            return new ConditionInfo(ConditionCodes.LicenseRequired, ConditionLocations.LicenseCheckTest);
        }

        /// <summary>
        /// Only a Running status counts as success; Starting, StopPending or any other status gives
        /// ServiceNotStarted.
        /// </summary>
        static ConditionInfo ServiceRunningTest()
        {
            if(InfoVM.IsToolControlServiceRunning())
            {
                return new ConditionInfo(ConditionCodes.Success, ConditionLocations.LicenseCheckTest);
            }

            return new ConditionInfo(ConditionCodes.ServiceNotStarted, ConditionLocations.LicenseCheckTest);
        }

        static ConditionInfo DbConnectTest(IServiceConfigScreenManager manager)
        {
            return DatabaseVM.TestDbConnection(manager, ConditionLocations.ServiceConfigDbConnect);
        }

        /// <summary>
        /// For HTTPS the connection parameters come from preferences; for TCP they target localHost
        /// on ServicePort with empty strings for the last two arguments. The check requests the
        /// column tag map over the streaming port and extracts it from the stream. The result of
        /// TryServiceOp is returned unchanged.
        /// </summary>
        private static ConditionInfo StreamServicePortTest(IServiceConfigScreenManager manager, bool useHttps)
        {
            var preferences = manager.Preferences;
            var result = manager.ServiceWrapper.TryServiceOp(ConditionLocations.ServiceConfigStreamPortTest, () =>
            {
                var connectionParameters = useHttps ? preferences.GetHttpsServiceConnectionParameters() : new ServiceConnectionParameters("localHost", preferences.ServicePort, useHttps, string.Empty, string.Empty);
                var serviceConnector =
                    new ServiceConnectorFramework().MakeStreamProxyConnection(connectionParameters, preferences.ServiceStreamingPort);
                var clientServiceProxy = serviceConnector;
                using (System.IO.Stream stream =
                    clientServiceProxy.DbStream(new WcfDbStreamRequest() { DataType = DbStreamDataTypes.GetColumnTagMap }, null))
                {
                    // The extracted value is discarded; only completing the request and extraction
                    // matters to the test.
                    new StreamReceiver(preferences).ExtractData<string>(stream);
                }
                // Close failures are swallowed, so trouble tearing down the proxy doesn't turn a
                // completed check into a failure.
                try { ((ICommunicationObject)serviceConnector).Close(); } catch (Exception) { }
            }, out _, ConditionCodes.Success, false, false);

            return result;
        }

        /// <summary>
        /// Uses the same choice of connection parameters as the streaming check, but opens an admin
        /// proxy with fresh callbacks and calls AdminConnect. Unlike the streaming check, it passes
        /// true as the fourth TryServiceOp argument.
        /// </summary>
        private static ConditionInfo ServicePortTest(IServiceConfigScreenManager manager, bool useHttps)
        {
            var preferences = manager.Preferences;
            var result = manager.ServiceWrapper.TryServiceOp(ConditionLocations.ServiceConfigServicePortTest, () =>
            {
                var serviceConnector =
                    new ServiceConnectorFramework().MakeAdminProxyConnection(useHttps ? preferences.GetHttpsServiceConnectionParameters()
                        : new ServiceConnectionParameters("localHost", preferences.ServicePort, useHttps, string.Empty, string.Empty),
                        new ToolControlGUI.ServiceInterface.ServiceCallbacks());
                serviceConnector.AdminConnect("test", "9.18.1.0403");
                try { ((ICommunicationObject)serviceConnector).Close(); } catch (Exception) { }
            }, out _, ConditionCodes.Success, true, false);
            return result;
        }
    }
}
