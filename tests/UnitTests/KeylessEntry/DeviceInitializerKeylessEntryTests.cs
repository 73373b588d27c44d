using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using Database;
using Database.Getters;
using Database.Update;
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
        const string EmulatorSerialNumber = "Z9AAV001";

        // FileTypesLocator reads the program-data override once, so it is set before any test runs.
        [ModuleInitializer]
        internal static void PointProgramDataAtATempFolder()
        {
            if (Environment.GetEnvironmentVariable(FileTypesLocator.PROGRAM_DATA_OVERRIDE_VARIABLE) == null)
            {
                Environment.SetEnvironmentVariable(FileTypesLocator.PROGRAM_DATA_OVERRIDE_VARIABLE,
                    Path.Combine(Path.GetTempPath(), "tcs-programdata-" + Guid.NewGuid().ToString("N")));
            }
        }

        public DeviceInitializerKeylessEntryTests()
        {
            FileTypesLocator.ConfigForDevice();
            var dbFile = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.Database, FileName = "Device" }, null, false).FullPath;
            SQLiteConnection.ClearAllPools();
            Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
            File.WriteAllBytes(dbFile, new byte[0]);
        }

        [Fact]
        public void FirstStartOnAFreshDeviceDatabaseEndsWithoutAnErrorCondition()
        {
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
            Start(info =>
            {
                // As new-device setup stores the entered serial number.
                using (var conn = Open(info))
                {
                    new TableCreation(conn, TableCreation.DatabaseTargets.ParametersOnly).NewDeviceTableSetup(EmulatorSerialNumber);
                }
            });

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

        private static void Start(Action<AvaloniaDeviceInfo> check)
        {
            // The initializer is internal to the app.
            var initializer = Activator.CreateInstance(typeof(AvaloniaDeviceInfo).Assembly.GetType("KeylessEntry.DeviceInitializerKeylessEntry"), true);
            var info = (AvaloniaDeviceInfo)initializer.GetType().GetMethod("CreateDevice").Invoke(initializer, new object[] { null, ApplicationTypes.Primary });
            try
            {
                check(info);
            }
            finally
            {
                info.ProgramMutex?.Dispose();
                info.Dispose();
                SQLiteConnection.ClearAllPools();
            }
        }

        private static System.Data.Common.DbConnection Open(AvaloniaDeviceInfo info)
        {
            var conn = DalFactory.GetDbConnection(info.DbConnectionString);
            conn.Open();
            return conn;
        }
    }
}
