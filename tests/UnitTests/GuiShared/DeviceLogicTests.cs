/*
 * Drives device-side GuiShared logic through the event aggregator and the interfaces it takes,
 * without the app around it. ErrorHandlerFactory tests check which thread each handler type runs
 * an action on and that a failure becomes an error overlay. Login tests publish badge scans
 * against a seeded SQLite database and capture the logins, sounds and access logs that result.
 * Auto-logout tests wait on the monitor's timeout events under one-second settings, and StandIn<T>
 * supplies every interface involved, answering only the members a test names.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common.EventAggregator;
using Database;
using Database.Update;
using GuiShared;
using GuiShared.Device.Hardware;
using GuiShared.Device.Login;
using GuiShared.Device.LogoutMonitor;
using GuiShared.Events;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace UnitTests.GuiShared
{
    // The error handler factory as the keyless-entry app builds it (DisplayManagerBaseBuilderAvalonia):
    // a display manager, a UI-thread delegate that invokes and one that posts, asyncEvents false.
    public class ErrorHandlerFactoryTests
    {
        const ConditionLocations Location = ConditionLocations.MainViewModel_ScanBadge;
        /// <summary>
        /// Upper bound for waiting on work on another thread, so a hang fails the wait instead of
        /// blocking the run.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        readonly EventAggregator mEvents = new EventAggregator();
        readonly List<AbstractOverlayBaseVM> mOverlays = new List<AbstractOverlayBaseVM>();
        readonly IDisplayManagerBase mInfo;

        public ErrorHandlerFactoryTests()
        {
            // Every overlay the factory requests is captured here for the assertions.
            mEvents.GetEvent<OverlayRequestEvent>().Subscribe(mOverlays.Add, true);
            // The factory is given only EventManager and CommandFactory; every other member of the
            // display manager returns its type's default.
            mInfo = StandIn<IDisplayManagerBase>.Create(
                (nameof(IDisplayManagerBase.EventManager), _ => mEvents),
                (nameof(IDisplayManagerBase.CommandFactory), _ => StandIn<ICommandFactory>.Create()));
        }

        [Fact]
        public void DisplayOverlayHandlerRunsTheActionInPlaceAndShowsItsFailureAsAnErrorOverlay()
        {
            // With no UI delegates, Invoke without a handler type runs the action synchronously on
            // the calling thread, as the recorded thread id shows.
            var factory = new ErrorHandlerFactory(mInfo, null, null);
            var thread = -1;
            factory.Invoke(() => thread = Environment.CurrentManagedThreadId, Location);
            Assert.Equal(Environment.CurrentManagedThreadId, thread);

            factory.Invoke(() => throw new InvalidOperationException("lock jammed"), Location, HandlerType.Cancel);

            var overlay = Assert.IsType<ErrorMessageOverlayVM>(Assert.Single(mOverlays));
            // TechInfo carries the general exception code, then " @ " and the location, then the
            // exception message on the next line.
            Assert.Contains($"{ConditionCodes.Exception_General} @ {Location}\nlock jammed", overlay.TechInfo);
        }

        [Fact]
        public void UiHandlerGoesThroughTheUiDelegateThatAsyncEventsPicks()
        {
            var used = new List<string>();
            // Both delegates record their use and run the action inline, so the order in used
            // shows which delegate each call picked.
            Action<Action> invoke = a => { used.Add("invoke"); a(); };
            Action<Action> post = a => { used.Add("post"); a(); };
            var ran = 0;

            // With asyncEvents false, the InitCheck call goes through invoke; with asyncEvents
            // true, DisplayOverlay_UI goes through post.
            new ErrorHandlerFactory(mInfo, invoke, post, asyncEvents: false).Invoke(() => ran++, Location, HandlerType.InitCheck);
            new ErrorHandlerFactory(mInfo, invoke, post, asyncEvents: true).Invoke(() => ran++, Location, HandlerType.DisplayOverlay_UI);

            Assert.Equal(new[] { "invoke", "post" }, used);
            Assert.Equal(2, ran);
        }

        [Fact]
        public void BackgroundHandlerAndUiHandlerInTestModeRunOffTheCallingThread()
        {
            // Two cases must leave the calling thread: the background handler, and the UI handler
            // with testMode set and no UI delegates.
            foreach (var (factory, handlerType) in new[]
            {
                (new ErrorHandlerFactory(mInfo, null, null), HandlerType.DisplayOverlay_Background),
                (new ErrorHandlerFactory(mInfo, null, null, testMode: true), HandlerType.DisplayOverlay_UI),
            })
            {
                // The action reports its thread id through a TaskCompletionSource; the bounded
                // wait fails the test if it never runs.
                var thread = new TaskCompletionSource<int>();
                factory.Invoke(() => thread.SetResult(Environment.CurrentManagedThreadId), Location, handlerType);
                Assert.True(thread.Task.Wait(Timeout));
                Assert.NotEqual(Environment.CurrentManagedThreadId, thread.Task.Result);
            }
        }
    }

    // The device database the login tests share: made by DbUpdater as the device makes it, the
    // rows written through 004's own writers.
    public sealed class DeviceDatabase : IDisposable
    {
        /// <summary>
        /// Employee 1 holds a profile with DRAWER_UNLOCK at the cabinet and employee 2 one with no
        /// permissions; the login tests assert against these ids.
        /// </summary>
        public const int LocationId = 10;
        public const int AllowedEmployeeId = 1, DeniedEmployeeId = 2;

        /// <summary>
        /// Path.GetTempFileName creates an empty file, which DbUpdater then fills with the schema.
        /// </summary>
        readonly string mFile = Path.GetTempFileName();

        public DbConnectionStringBuilder ConnectionString { get; }

        public DeviceDatabase()
        {
            // Set as the device sets it (AbstractDeviceInitializer.DbInitSQLITE).
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLite;
            ConnectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = mFile, Version = 3, DateTimeKind = DateTimeKind.Utc, ForeignKeys = true, BusyTimeout = 2000
            };
            new DbUpdater(ConnectionString, false).DbUpdate();

            using (var conn = DalFactory.GetDbConnection(ConnectionString))
            {
                conn.Open();
                new LocationDb(conn, false).Add(new WcfLocation(LocationTypes.KeylessEntry) { Id = LocationId, Name = "Cabinet" });
                new LocationTreeDb(conn).Add(new WcfIdRelation { Id1 = -1, Id2 = LocationId });
                var profiles = new ProfileDb(conn);
                // Which of these two profiles an employee holds decides whether the scan starts a
                // login or is denied.
                profiles.Add(new WcfProfile { Id = 1, Name = "Opener", Permissions = new[] { new WcfPermission(Permissions.DRAWER_UNLOCK, true) } });
                profiles.Add(new WcfProfile { Id = 2, Name = "Viewer", Permissions = new WcfPermission[0] });
                // The scans use these badge strings: 1001 for the allowed employee, 1002 for the
                // denied one.
                AddEmployee(conn, AllowedEmployeeId, "1001", 1);
                AddEmployee(conn, DeniedEmployeeId, "1002", 2);
            }
        }

        /// <summary>
        /// Writes the employee and its profile assignment at the cabinet, the pairing the
        /// permission check reads.
        /// </summary>
        static void AddEmployee(DbConnection conn, int id, string badge, int profileId)
        {
            new EmployeeDb(conn, false).Add(new WcfEmployee { Id = id, LastName = "Employee " + id, DisplayName = "Employee " + id, HomeLocationId = LocationId, Badge = badge });
            new EmployeeLocationProfilesDb(conn).Add(new WcfProfileToLocation { OwnerID = id, LocationID = LocationId, ProfileID = profileId });
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the file open, so the pools are cleared before it
            // is deleted.
            SQLiteConnection.ClearAllPools();
            File.Delete(mFile);
        }
    }

    // Badge login as the keyless-entry app checks it: its LogInPermissionCheckerKeylessEntry is
    // this class plus a buzzer and a message.
    public class LogInPermissionCheckerTests : IClassFixture<DeviceDatabase>, IDisposable
    {
        /// <summary>
        /// Capture what the checker produces: started logins, saved access logs and requested
        /// sounds.
        /// </summary>
        readonly EventAggregator mEvents = new EventAggregator();
        readonly List<WcfEmployee> mLogInsStarted = new List<WcfEmployee>();
        readonly List<WcfEventLog> mAccessLogs = new List<WcfEventLog>();
        readonly List<SoundFiles> mSounds = new List<SoundFiles>();
        readonly LogInPermissionCheckerDb mChecker;

        public LogInPermissionCheckerTests(DeviceDatabase database)
        {
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLite;
            var location = new WcfLocation(LocationTypes.KeylessEntry) { Id = DeviceDatabase.LocationId };
            // The checker reads its database, location, current employee and event info through
            // IDeviceInfoBase; SaveEventLogToDatabase only records its argument and returns it, so
            // nothing is written to the database.
            var info = StandIn<IDeviceInfoBase>.Create(
                (nameof(IDeviceInfoBase.EventManager), _ => mEvents),
                (nameof(IDeviceInfoBase.GuiType), _ => GuiTypes.KeylessEntry),
                (nameof(IDeviceInfoBase.DbConnectionString), _ => database.ConnectionString),
                (nameof(IDeviceInfoBase.DeviceLocation), _ => location),
                (nameof(IDeviceInfoBase.CurrentEmployee), _ => EmployeeDefaults.EmployeeLocked),
                (nameof(IDeviceInfoBase.EventInfo), _ => new EventLogInfo { DeviceLocationId = DeviceDatabase.LocationId }),
                (nameof(IDeviceInfoBase.SaveEventLogToDatabase), args => { mAccessLogs.Add((WcfEventLog)args[0]); return args[0]; }));
            mEvents.GetEvent<LogInStartEvent>().Subscribe(mLogInsStarted.Add, true);
            mEvents.GetEvent<SoundRequestEvent>().Subscribe(s => mSounds.Add(s.SoundFile), true);
            // The checker responds to UserScanReceivedEvent on mEvents, so publishing a scan there
            // drives it; Dispose releases it after each test.
            mChecker = new LogInPermissionCheckerDb(info);
        }

        public void Dispose() => mChecker.Dispose();

        // As the badge reader (RFIDeasBadgeScanner) reports a scan.
        void Scan(string badge) =>
            mEvents.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData(badge, UserScanSources.PRIMARY_SCANNER));

        [Fact]
        public void BadgeWhoseProfileAllowsUnlockStartsTheLogIn()
        {
            Scan("1001");

            // An allowed badge starts exactly one login, for employee 1, and writes no access log.
            Assert.Equal(DeviceDatabase.AllowedEmployeeId, Assert.Single(mLogInsStarted).Id);
            Assert.Empty(mAccessLogs);
        }

        [Fact]
        public void BadgeWhoseProfileLacksUnlockIsDeniedAndLoggedAgainstTheEmployee()
        {
            Scan("1002");

            Assert.Empty(mLogInsStarted);
            // A denial is logged once, as an unauthorized unlock tied to employee 2 with no Data,
            // and the denied sound is requested once.
            var log = Assert.Single(mAccessLogs);
            Assert.Equal(LogActions.UnlockedFailedUnauthorizedUser, log.Action);
            Assert.Equal(DeviceDatabase.DeniedEmployeeId, log.EmployeeId);
            Assert.Null(log.Data);
            Assert.Equal(new[] { SoundFiles.BADGE_ACCESS_DENIED }, mSounds);
        }

        [Fact]
        public void UnknownBadgeIsDeniedAndLoggedWithTheScannedValue()
        {
            Scan("9999");

            Assert.Empty(mLogInsStarted);
            // With no employee to tie the log to, the scanned string goes into Data instead.
            var log = Assert.Single(mAccessLogs);
            Assert.Null(log.EmployeeId);
            Assert.Equal("9999", log.Data);
            Assert.Equal(new[] { SoundFiles.BADGE_ACCESS_DENIED }, mSounds);
        }
    }

    // The auto-logout monitor as the device state manager creates it and listens to it.
    public class AutoLogoutMonitorTests : IDisposable
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        readonly EventAggregator mEvents = new EventAggregator();
        /// <summary>
        /// One-second timeouts keep the waits short; the monitor reads this same object, so a test
        /// can change it before logging in.
        /// </summary>
        readonly WcfConfig mConfig = new WcfConfig { InactivityTimeoutSeconds = 1, DrawerOpenTimeoutSeconds = 1 };
        readonly AutoLogoutMonitor mMonitor;
        readonly ManualResetEventSlim mInactivityTimeout = new ManualResetEventSlim();
        readonly ManualResetEventSlim mDrawerOpenTimeout = new ManualResetEventSlim();

        public AutoLogoutMonitorTests()
        {
            mMonitor = new AutoLogoutMonitor(StandIn<IDeviceInfoBase>.Create(
                (nameof(IDeviceInfoBase.EventManager), _ => mEvents),
                (nameof(IDeviceInfoBase.DeviceConfig), _ => mConfig)));
            // Each timeout event sets its own flag, which the tests wait on with a bound.
            mMonitor.InactivityTimeoutEvent += mInactivityTimeout.Set;
            mMonitor.DrawerOrDoorOpenTimeoutEvent += mDrawerOpenTimeout.Set;
        }

        public void Dispose()
        {
            // Every monitor shares the drawer-open flag.
            mMonitor.DrawerStateChanged(new DrawerStateChangeData(1, false, true));
            // The drawer is reported closed before disposal so the next test's monitor does not
            // start with it open.
            mMonitor.Dispose();
        }

        // As the device announces a login (AbstractDisplayManagerBase.SetCurrentEmployee).
        void LogIn() => mEvents.GetEvent<CurrentEmployeeUpdatedEvent>().Publish(new WcfEmployee { Id = 1 });

        [Fact]
        public void LoggedInEmployeeIsLoggedOutOnceTheInactivityIntervalPasses()
        {
            LogIn();

            // The login announcement starts the inactivity timer; at one second it should fire
            // well within the ten-second wait.
            Assert.True(mInactivityTimeout.Wait(Timeout));
        }

        [Fact]
        public void DrawerLeftOpenRaisesTheDrawerOpenTimeoutInsteadOfALogOut()
        {
            // With inactivity raised to 600 s, only the drawer timer can fire within the wait.
            mConfig.InactivityTimeoutSeconds = 600;
            LogIn();
            // Reports a drawer opening after the login, which starts the one-second drawer-open
            // timer.
            mMonitor.DrawerStateChanged(new DrawerStateChangeData(1, true, true));

            Assert.True(mDrawerOpenTimeout.Wait(Timeout));
            // Checked once the drawer event has fired; no inactivity timeout has been raised by
            // then.
            Assert.False(mInactivityTimeout.IsSet);
        }
    }

    /// <summary>
    /// Stand-in for what the app hands in (its device info, its command factory): the members a
    /// test names answer as told, every other member gives its type's default.
    /// </summary>
    public class StandIn<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Answers keyed by member name; property getters are looked up without their get_ prefix.
        /// </summary>
        private readonly Dictionary<string, Func<object[], object>> mMembers = new Dictionary<string, Func<object[], object>>();

        public static T Create(params (string member, Func<object[], object> answer)[] members)
        {
            // DispatchProxy.Create makes a T whose interface calls all go to Invoke; the cast
            // through object reaches this instance so its answers can be filled in.
            var proxy = Create<T, StandIn<T>>();
            foreach (var (member, answer) in members)
            {
                ((StandIn<T>)(object)proxy).mMembers[member] = answer;
            }
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // get_EventManager looks up EventManager, so a property is configured by its nameof;
            // other methods use their own name, and overloads share one answer.
            var name = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
            if (mMembers.TryGetValue(name, out var answer))
            {
                return answer(args);
            }
            // Unnamed members return a new zero value for value types, and null for reference
            // types and void.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
