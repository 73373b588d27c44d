/*
 * Runs the keyless-entry device start against an empty device database file, as the app does on a
 * fresh install. The constructor empties the file at FileTypesLocator's device-database path
 * before each test. Start creates the app's internal initializer by reflection, runs one check on
 * the device info it makes, and then releases the mutex, the info and the SQLite pools so the next
 * start can reopen the file. StartAfterSerialNumber chains two starts: the first stores the
 * emulator serial number, and the second loads past serial validation before its check.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Database;
using Database.Getters;
using Database.Update;
using GuiShared;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Hardware.LockDiagnostics;
using GuiShared.Device.NewDeviceSetup;
using GuiShared.Events;
using GuiShared.ViewModels;
using KeylessEntry;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using Xunit;

namespace UnitTests.KeylessEntry
{
    // The keyless-entry start as MainViewModel runs it, on the empty device database file an
    // installer provides: DeviceInitializerKeylessEntry opens it, DbUpdater makes its tables.
    public class DeviceInitializerKeylessEntryTests
    {
        /// <summary>
        /// A start that finds this serial number already stored is expected to choose
        /// KeylessEntryEmulator hardware, as the second start in the emulator test asserts.
        /// </summary>
        const string EmulatorSerialNumber = "Z9AAV001";

        // FileTypesLocator reads the program-data override once, so it is set before any test runs.
        [ModuleInitializer]
        internal static void PointProgramDataAtATempFolder()
        {
            // An override already in the environment is kept; otherwise each run gets its own
            // GUID-named folder, so runs never share program data.
            if (Environment.GetEnvironmentVariable(FileTypesLocator.PROGRAM_DATA_OVERRIDE_VARIABLE) == null)
            {
                Environment.SetEnvironmentVariable(FileTypesLocator.PROGRAM_DATA_OVERRIDE_VARIABLE,
                    Path.Combine(Path.GetTempPath(), "tcs-programdata-" + Guid.NewGuid().ToString("N")));
            }
        }

        /// <summary>
        /// xUnit builds a new instance per test, so every test begins with a freshly emptied
        /// database file.
        /// </summary>
        public DeviceInitializerKeylessEntryTests()
        {
            FileTypesLocator.ConfigForDevice();
            var dbFile = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.Database, FileName = "Device" }, null, false).FullPath;
            // Pools are cleared first so that no pooled connection from an earlier start still
            // holds the file while it is being emptied.
            SQLiteConnection.ClearAllPools();
            Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
            // A zero-length file, as the installer leaves it; DbUpdater creates the tables during
            // the start.
            File.WriteAllBytes(dbFile, new byte[0]);
        }

        [Fact]
        public void FirstStartOnAFreshDeviceDatabaseEndsWithoutAnErrorCondition()
        {
            // With no serial number stored, the start keeps the plain KeylessEntry hardware config
            // and leaves the serial number null.
            Start(info =>
            {
                Assert.Null(info.mInitializationError);
                Assert.True(info.SupportsDbAccess);
                Assert.Null(info.DeviceParameters.SerialNumber);
                Assert.Equal(DeviceHardwareTypes.KeylessEntry, info.DeviceParameters.HardwareConfig);
                Assert.Equal(GuiTypes.KeylessEntry, info.GuiType);

                using (var conn = Open(info))
                {
                    Assert.True(DbUpdater.MinimumDbTablesExist(conn));
                    Assert.NotNull(new DeviceParametersDb(conn).GetDeviceParameters());
                }
            });
        }

        [Fact]
        public void AfterAnEmulatorSerialNumberIsEnteredTheStartFindsTheDeviceAndPicksTheSimulator()
        {
            // The first start only stores the serial number; its info is disposed so the second
            // start reads the value back from the file.
            Start(info =>
            {
                // As new-device setup stores the entered serial number.
                using (var conn = Open(info))
                {
                    new TableCreation(conn, TableCreation.DatabaseTargets.ParametersOnly).NewDeviceTableSetup(EmulatorSerialNumber);
                }
            });

            // The second start finds the stored number and has created the device row, its tool
            // and an inventory location of type KeylessEntry.
            Start(info =>
            {
                Assert.Null(info.mInitializationError);
                Assert.Equal(EmulatorSerialNumber, info.DeviceParameters.SerialNumber);
                Assert.Equal(DeviceHardwareTypes.KeylessEntryEmulator, info.DeviceParameters.HardwareConfig);

                using (var conn = Open(info))
                {
                    var device = new WcfDeviceGetter(conn).GetByPrimaryKey(EmulatorSerialNumber);
                    Assert.NotNull(device.ToolId);
                    Assert.Equal(LocationTypes.KeylessEntry, new WcfLocationGetter(conn).GetByPrimaryKey(device.InventoryLocationId).LocationType);
                }
            });
        }

        // The device's own tool as the start reads it (WcfToolGetter, through the status updater).
        [Fact]
        public void TheNewDevicesOwnToolReadsBackWhole()
        {
            StartAfterSerialNumber(info =>
            {
                using (var conn = Open(info))
                {
                    // ToolId is nullable, so Value throws here if the start made no tool for the
                    // device.
                    var tool = new WcfToolGetter(conn).GetByPrimaryKey(info.Device.ToolId.Value);
                    Assert.Equal(1, tool.DefaultToolID);
                }
            });
        }

        // A new device is offline until DeviceServiceConnectionManager, once connected, clears its
        // offline status; the home screen (AbstractDeviceStateManagerBase) reads MissingDevice for it.
        [Fact]
        public void TheHomeScreensServiceStatusFollowsTheConnectionManager()
        {
            StartAfterSerialNumber(info =>
            {
                var toolId = info.Device.ToolId.Value;
                // A new device starts with MissingDevice; after the update call, which returns
                // true, MissingDevice no longer reads as set for the tool.
                Assert.True(DeviceStatusHelper.HasStatus(info, toolId, ToolStatuses.MissingDevice));
                Assert.True(DeviceStatusHelper.UpdateDeviceStatusState(false, ToolStatuses.Locked, info, toolId, false, null, false));
                Assert.False(DeviceStatusHelper.HasStatus(info, toolId, ToolStatuses.MissingDevice));
            });
        }

        // A battery whose charging and safety status are not known yet (just inserted), stored and
        // read back as BatteryUpdater does for each status the battery monitor logs.
        [Fact]
        public void BatteryWithUnknownChargingStatusIsStoredAndReadBack()
        {
            StartAfterSerialNumber(info =>
            {
                using (var conn = Open(info))
                {
                    // One battery with charge level 4000 of capacity 5000; the read-back requires
                    // exactly one row and checks only the charge level.
                    new BatteryDb(conn).Add(new WcfBattery { SerialNumber = "202001119AAV001", Slot = 1, UpsSlot = true, LocationId = 1, ChargeLevel = 4000,
                        ChargeCapacity = 5000, BatteryState = BatteryState.Charging, LastUpdatedTime = DateTime.UtcNow, ManufacturingDate = new DateTime(2020, 1, 1) });
                    Assert.Equal(4000, Assert.Single(new WcfBatteryGetter(conn).GetAll()).ChargeLevel);
                }
            });
        }

        // Device info -> Device status opens on the tool's statuses, the LCD list included.
        [Fact]
        public void DeviceStatusScreenOpensOnTheToolsStatuses()
        {
            StartAfterSerialNumber(info =>
            {
                // Setting MissingDevice first gives the status screen exactly one status to open
                // on.
                DeviceStatusHelper.UpdateDeviceStatusState(true, ToolStatuses.MissingDevice, info, info.Device.ToolId.Value, false, null, false);
                // The view model type is internal, so it is created by reflection with the info
                // and null as constructor arguments.
                var vm = Activator.CreateInstance(typeof(AvaloniaDeviceInfo).Assembly.GetType("KeylessEntry.ViewModels.DeviceStatusKeylessEntryVM"), info, null);
                var statuses = (List<WcfToolStatusDisplay>)vm.GetType().GetProperty("DeviceStatuses").GetValue(vm);
                Assert.Equal((int)ToolStatuses.MissingDevice, Assert.Single(statuses).StatusType.Id);

                // The status cleared and the tool's update published: the reload reaches the LCD list too.
                Assert.True(DeviceStatusHelper.UpdateDeviceStatusState(false, ToolStatuses.MissingDevice, info, info.Device.ToolId.Value, false, null, false));
                info.EventManager.GetEvent<ToolUpdateEvent>().Publish(new List<int> { info.Device.ToolId.Value });
                // These reads depend on the private fields mEmbeddedDisplay and mItems, so
                // renaming either field breaks this test.
                var lcdList = vm.GetType().GetField("mEmbeddedDisplay", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vm);
                var lcdItems = lcdList.GetType().GetField("mItems", BindingFlags.NonPublic | BindingFlags.Instance);
                // The reload triggered by the publish is not awaited, so the test polls for up to
                // 10 seconds until the LCD list is empty.
                Assert.True(SpinWait.SpinUntil(() => ((List<WcfToolStatusDisplay>)lcdItems.GetValue(lcdList)).Count == 0, TimeSpan.FromSeconds(10)));
            });
        }

        // New-device setup's network menu (NewDeviceSetupNetBuilder) hands on to the join when it is left.
        [Fact]
        public void LeavingTheSetupNetworkMenuGoesOnToTheJoin()
        {
            StartAfterSerialNumber(info =>
            {
                var overlays = new List<AbstractOverlayBaseVM>();
                // Every overlay request is collected, and NetworkSetupMenu is expected to publish
                // exactly one, a menu.
                info.EventManager.GetEvent<OverlayRequestEvent>().Subscribe(overlays.Add, true);
                var builder = (INewDeviceSetupPlatformBuilder)Activator.CreateInstance(typeof(AvaloniaDeviceInfo).Assembly.GetType("KeylessEntry.NewDeviceSetupNetBuilder"), info);
                using (var joined = new ManualResetEventSlim())
                {
                    builder.NetworkSetupMenu("Network setup", joined.Set);
                    var menu = Assert.IsAssignableFrom<AbstractMenuVM>(Assert.Single(overlays));
                    Assert.True(menu.CancelCommand.CanExecute(null));
                    // Advancing should end in the joined.Set callback; the wait allows that
                    // callback to come from another thread.
                    menu.AdvanceCommand.Execute(null);
                    Assert.True(joined.Wait(TimeSpan.FromSeconds(10)));
                }
            });
        }

        // Troubleshooting -> Lock: the lock board's pre-check answer lets diagnostics start.
        [Fact]
        public void LockDiagnosticsPreCheckOnAFittedLockBoardPasses()
        {
            StartAfterSerialNumber(info =>
            {
                var access = new AltLogInAccessVM("Lock", info, new List<Permissions>(), cb => { },
                    () => LockBoardLockDiagnosticsVM.PreConditionCheck(UnitTests.GuiShared.StandIn<IHardwareCommandExecuter>.Create()), null);
                access.Activate();
                Assert.True(access.PreCheckPassed);
            });
        }

        // The lock cycle test's Stop, pressed while the first sensor read is out, waits for the first move and then ends it.
        [Fact]
        public void LockCycleTestStoppedDuringItsFirstReadEndsAfterTheFirstMove()
        {
            StartAfterSerialNumber(info =>
            {
                // The read and move delegates only capture their callbacks, so the test decides
                // when each hardware answer arrives.
                Action<ConditionCodes, bool?> answerRead = null;
                Action<ConditionCodes> answerMove = null;
                var vm = new LockCycleTestVM(info, cb => answerRead = cb, (locked, cb) => answerMove = cb, finish => { });
                // The Start and Stop buttons' actions, run on this thread (the buttons run them on a background task).
                void Press(string action) => typeof(LockCycleTestVM).GetMethod(action, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);

                // Start issues the first sensor read and Stop is pressed while it is still
                // unanswered. The test stays active through the read's answer (Ok, true) and ends
                // only when the move that follows is answered.
                Press("StartCommandExecute");
                Press("StopCommandExecute");
                Assert.True(vm.TestActive);
                answerRead(ConditionCodes.Ok, true);
                Assert.True(vm.TestActive);
                answerMove(ConditionCodes.Ok);
                Assert.False(vm.TestActive);
            });
        }

        // The re-initialize MainViewModel asks for after Troubleshooting -> Re-initialize.
        [Fact]
        public void HardReinitializeShutdownHandsOnToTheRebuild()
        {
            StartAfterSerialNumber(info =>
            {
                using (var rebuilt = new ManualResetEventSlim())
                {
                    // rebuilt.Set is the callback the handler must reach once the hard-restart
                    // shutdown has handed on.
                    var request = new ShutdownRequestInfo(ShutdownTypes.HardRestart, "MainWindow", true, rebuilt.Set);
                    var handler = (IShutdownHandler)Activator.CreateInstance(typeof(AvaloniaDeviceInfo).Assembly.GetType("KeylessEntry.ShutdownHandlerKeylessEntry"), info, request, null);
                    handler.Shutdown();
                    Assert.True(rebuilt.Wait(TimeSpan.FromSeconds(10)));
                }
            });
        }

        // The lock board answers a shutdown off the thread that asked, which the shutdown handler may hold.
        [Fact]
        public void LockBoardShutdownAnswersOffTheCallingThread()
        {
            var answered = new System.Threading.Tasks.TaskCompletionSource<int>();
            // The callback records the thread it ran on; TrySetResult keeps a repeated callback
            // from throwing.
            new global::KeylessEntry.Hardware.KeylessEntryHAL().Shutdown(0, cc => answered.TrySetResult(Environment.CurrentManagedThreadId));
            Assert.True(answered.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.NotEqual(Environment.CurrentManagedThreadId, answered.Task.Result);
        }

        /// <summary>
        /// Two starts are needed because the stored serial number only takes effect on a start that
        /// comes after it was written.
        /// </summary>
        private static void StartAfterSerialNumber(Action<AvaloniaDeviceInfo> check)
        {
            Start(info =>
            {
                using (var conn = Open(info))
                {
                    new TableCreation(conn, TableCreation.DatabaseTargets.ParametersOnly).NewDeviceTableSetup(EmulatorSerialNumber);
                }
            });
            Start(info =>
            {
                // The load that follows serial validation runs before every check, so checks can
                // use info.Device.
                info.PostSerialNumberValidateInitLoad();
                check(info);
            });
        }

        private static void Start(Action<AvaloniaDeviceInfo> check)
        {
            // The initializer is internal to the app.
            var initializer = Activator.CreateInstance(typeof(AvaloniaDeviceInfo).Assembly.GetType("KeylessEntry.DeviceInitializerKeylessEntry"), true);
            // CreateDevice is called with null as its first argument and Primary as the
            // application type.
            var info = (AvaloniaDeviceInfo)initializer.GetType().GetMethod("CreateDevice").Invoke(initializer, new object[] { null, ApplicationTypes.Primary });
            try
            {
                check(info);
            }
            finally
            {
                // ProgramMutex may be null. Disposing the mutex, the info and the pools releases
                // everything held on the database file, so the next Start or constructor can
                // reopen or overwrite it.
                info.ProgramMutex?.Dispose();
                info.Dispose();
                SQLiteConnection.ClearAllPools();
            }
        }

        private static System.Data.Common.DbConnection Open(AvaloniaDeviceInfo info)
        {
            // The caller owns the returned open connection and disposes it; DalFactory's current
            // engine and the info's connection string decide which database it reaches.
            var conn = DalFactory.GetDbConnection(info.DbConnectionString);
            conn.Open();
            return conn;
        }
    }
}
