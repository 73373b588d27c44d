/*
 * Checks the schema DbUpdater builds on a device SQLite database. Every concrete getter in the
 * data-layer assembly must construct and run GetAll against it. A new device's serial number must
 * land where the device parameter reader finds it. A second update must leave the schema and each
 * table's row count unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Database;
using Database.Getters;
using Database.Update;
using Database.UserDefinedFields;
using ToolControlSystem.Interfaces;
using Xunit;

namespace UnitTests.Database
{
    public class DbUpdaterTests : IClassFixture<DeviceDatabaseFixture>
    {
        private readonly DeviceDatabaseFixture mDb;

        public DbUpdaterTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void EveryGetterReadsTheNewDatabase()
        {
            // Getters are found by reflection as concrete, closed types deriving at some level
            // from AbstractGetter<,>.
            var getterTypes = typeof(DalFactory).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && !t.ContainsGenericParameters && IsGetter(t)).ToList();
            // The lower bound keeps the loop from passing vacuously if the scan finds nothing.
            Assert.True(getterTypes.Count > 50, $"{getterTypes.Count} getters found");

            var failures = new List<string>();
            using (var conn = mDb.Open())
            using (var udfCache = new UdfCacheManager(mDb.ConnectionString))
            {
                Assert.True(DbUpdater.MinimumDbTablesExist(conn));
                foreach (var type in getterTypes)
                {
                    // Failures are collected rather than thrown, so one run reports every getter
                    // that breaks.
                    try
                    {
                        // Takes the first public constructor whose first parameter is a
                        // DbConnection; a getter without one makes First throw, and that is
                        // recorded as a failure.
                        var ctor = type.GetConstructors().First(c => c.GetParameters().FirstOrDefault()?.ParameterType == typeof(DbConnection));
                        // Each parameter gets the open connection, the UdfCacheManager for
                        // IUserDefinedFieldCacheProvider, its declared default if it has one, or
                        // otherwise null.
                        var args = ctor.GetParameters().Select(p =>
                            p.ParameterType == typeof(DbConnection) ? conn :
                            p.ParameterType == typeof(IUserDefinedFieldCacheProvider) ? udfCache :
                            p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                        var getter = ctor.Invoke(args);
                        type.GetMethod("GetAll", Type.EmptyTypes).Invoke(getter, null);
                    }
                    catch (Exception e)
                    {
                        // Reflection wraps exceptions thrown inside the constructor or GetAll in
                        // TargetInvocationException, so the inner message is reported when there
                        // is one.
                        failures.Add($"{type.Name}: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
                    }
                }
            }
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        private static bool IsGetter(Type type)
        {
            // Walks only the base-class chain and compares generic definitions, because a closed
            // AbstractGetter<X,Y> never equals the open type itself.
            for (var t = type.BaseType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AbstractGetter<,>))
                    return true;
            }
            return false;
        }

        [Fact]
        public void NewDeviceSerialNumberIsWhereTheInitializerReadsIt()
        {
            using (var conn = mDb.Open())
            {
                new TableCreation(conn, TableCreation.DatabaseTargets.ParametersOnly).NewDeviceTableSetup("ZEAAV123");

                // As AbstractDeviceInitializer loads the device parameters at start.
                var deviceParamsDal = new DeviceParametersDb(conn);
                deviceParamsDal.ValidateDeviceParameters();
                // The serial number passed to NewDeviceTableSetup comes back through
                // GetDeviceParameters after validation.
                Assert.Equal("ZEAAV123", deviceParamsDal.GetDeviceParameters().SerialNumber);
            }
        }

        [Fact]
        public void SecondUpdateChangesNothing()
        {
            using (var conn = mDb.Open())
            {
                // Runs DbUpdate again on a database the fixture has already updated; any
                // difference between the snapshots means the update is not repeatable.
                var before = Snapshot(conn);
                new DbUpdater(mDb.ConnectionString, false).DbUpdate();
                Assert.Equal(before, Snapshot(conn));
            }
        }

        /// <summary>
        /// Every table, index and column definition, and each table's row count.
        /// </summary>
        private List<string> Snapshot(DbConnection conn)
        {
            // Ordering by type and name makes the two snapshots comparable element by element;
            // each schema row is joined as type|name|sql, and a count line follows for every
            // table.
            var schema = mDb.Rows(conn, "SELECT type, name, sql FROM sqlite_master ORDER BY type, name");
            return schema.Select(r => string.Join("|", r))
                .Concat(schema.Where(r => (string)r[0] == "table")
                    .Select(r => r[1] + " rows: " + mDb.Rows(conn, $"SELECT COUNT(*) FROM \"{r[1]}\"")[0][0]))
                .ToList();
        }
    }
}
