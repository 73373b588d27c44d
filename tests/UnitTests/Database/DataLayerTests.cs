/*
 * Tests the device data layer against a SQLite database built by DeviceDatabaseFixture. xUnit
 * gives each test class one fixture instance, so a class's tests share one database file, and that
 * is why ids never repeat across tests in a class. The tests follow the device's own paths: badge
 * lookup and combined permissions over the location tree, tool and kit writes through
 * ToolUpdater's validate-then-ManageUpdate sequence, and batch validation of compartment claims.
 * They also cover employee group changes with their events, the pending-update queue, the event
 * log's batch read and purge, and profile validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.UpdateManagers;
using Database.UserDefinedFields;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace UnitTests.Database
{
    // The jobs the device program gives its data layer, each on its own device database.

    public class EmployeeBadgeTests : IClassFixture<DeviceDatabaseFixture>
    {
        /// <summary>
        /// Shared by every test in the class; rows one test writes stay visible to the tests run
        /// after it.
        /// </summary>
        private readonly DeviceDatabaseFixture mDb;

        public EmployeeBadgeTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void BadgeFindsTheEmployeeWithThePermissionsOfTheProfilesAbove()
        {
            using (var conn = mDb.Open())
            {
                // A cabinet (11) under a site (10); the employee holds a profile at the site.
                new LocationDb(conn, false).Add(new List<WcfLocation>
                {
                    new WcfLocation(LocationTypes.Site) { Id = 10, Name = "Site" },
                    new WcfLocation(LocationTypes.KeylessEntry) { Id = 11, Name = "Cabinet" }
                });
                // The tree gets a row relating site 10 to itself and one relating 10 to cabinet
                // 11; the permission lookup at 11 below depends on these rows to reach the profile
                // held at 10.
                var tree = new LocationTreeDb(conn);
                tree.AddSelfRelation(10);
                tree.Add(new WcfIdRelation { Id1 = 10, Id2 = 11 });
                // Profile 3 grants LocationWorkIssueTo and explicitly denies BadgeEdit, so both a
                // true and a false result are checked.
                new ProfileDb(conn).Add(new WcfProfile
                {
                    Id = 3,
                    Name = "Mechanic",
                    Permissions = new[] { new WcfPermission(Permissions.LocationWorkIssueTo, true), new WcfPermission(Permissions.BadgeEdit, false) }
                });
                new EmployeeDb(conn, false).Add(new WcfEmployee { Id = 7, FirstName = "Ann", LastName = "Lee", HomeLocationId = 10, Badge = "B-777" });
                // The profile is attached at the site, not at the cabinet where the permissions
                // are asked for later.
                new EmployeeLocationProfilesDb(conn).Add(new WcfProfileToLocation { OwnerID = 7, LocationID = 10, ProfileID = 3 });

                // As BadgeScanHelpers checks a badge scan at the cabinet.
                var employee = new EmployeeDb(conn, false).GetByBadge("B-777");
                Assert.Equal(7, employee?.Id);
                Assert.Equal("Lee", employee.LastName);
                // An unknown badge yields null rather than throwing.
                Assert.Null(new EmployeeDb(conn, false).GetByBadge("B-000"));

                // The result is indexed by the Permissions enum value; asking at cabinet 11
                // returns the grants of profile 3, which is held at site 10 above it.
                var permissions = new ProfileDb(conn).GetEmployeeCombinedPermissions(employee.Id, 11);
                Assert.True(permissions[(int)Permissions.LocationWorkIssueTo]);
                Assert.False(permissions[(int)Permissions.BadgeEdit]);
            }
        }
    }

    public class ToolUpdateTests : IClassFixture<DeviceDatabaseFixture>
    {
        private readonly DeviceDatabaseFixture mDb;

        public ToolUpdateTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void ToolUpdateIsWrittenAndReadBack()
        {
            using (var conn = mDb.Open())
            using (var udfCache = new UdfCacheManager(mDb.ConnectionString))
            {
                // The master tool must exist before a tool referring to master id 5 can pass
                // validation.
                new MasterToolDb(conn, false, udfCache).Add(new WcfMasterTool { Id = 5, PartNumber = "WR-10", Description = "Wrench" });

                // As ToolGuiUpdater applies a tool change on the device: validate, then update.
                Apply(conn, udfCache, new WcfTool(100, false, 5, 0, 11, 11, null, null, "C-100", "SN-1", null, null, 1, null, null, null));
                // Same tool id 100 with only the serial number changed from SN-1 to SN-2; the
                // single row from GetAll below shows this updated the row rather than adding one.
                Apply(conn, udfCache, new WcfTool(100, false, 5, 0, 11, 11, null, null, "C-100", "SN-2", null, null, 1, null, null, null));

                var tool = new WcfToolGetter(conn).GetByPrimaryKey(100);
                Assert.Equal(5, tool.MasterToolID);
                Assert.Equal(11, tool.DeviceLocationID);
                Assert.Equal("C-100", tool.CustomerID);
                Assert.Equal("SN-2", tool.SerialNumber);
                Assert.Single(new WcfToolGetter(conn).GetAll());
            }
        }

        [Fact]
        public void KitUpdateReplacesItsChildrenAndADeletedToolLeavesItsKit()
        {
            using (var conn = mDb.Open())
            using (var udfCache = new UdfCacheManager(mDb.ConnectionString))
            {
                // Master 6 issues as a kit and master 7 as a durable tool; tools 201 to 203 are
                // built on master 7 and serve as the kit's children.
                new MasterToolDb(conn, false, udfCache).Add(new WcfMasterTool { Id = 6, PartNumber = "KIT-1", Description = "Kit", IssueBehavior = IssueBehavior.Kit });
                new MasterToolDb(conn, false, udfCache).Add(new WcfMasterTool { Id = 7, PartNumber = "SD-1", Description = "Driver", IssueBehavior = IssueBehavior.Durable });
                // Local helper building tool id from the given master with customer id "C-" plus
                // the id and the deactivated flag; the other constructor arguments match the first
                // test's.
                WcfTool Tool(int id, int masterId, bool deactivated = false) => new WcfTool(id, deactivated, masterId, 0, 11, 11, null, null, "C-" + id, null, null, null, 1, null, null, null);
                foreach (var id in new[] { 201, 202, 203 })
                    Apply(conn, udfCache, Tool(id, 7));
                // Each row links parent 200 to one child id.
                WcfToolsParentChild[] Children(params int[] ids) => ids.Select(id => new WcfToolsParentChild(200, id, null)).ToArray();
                // Ordering by ChildId gives the expected lists below a fixed order.
                List<object[]> Rows() => mDb.Rows(conn, "SELECT ParentId, ChildId FROM ToolsParentChild ORDER BY ChildId");

                Apply(conn, udfCache, Tool(200, 6), Children(201, 202));
                // Applying kit 200 again with 202 and 203 replaces its child list: 201 is dropped,
                // 202 stays and 203 is added, rather than the rows accumulating.
                Apply(conn, udfCache, Tool(200, 6), Children(202, 203));
                Assert.Equal(new[] { "200:202", "200:203" }, Rows().Select(r => $"{r[0]}:{r[1]}"));

                // Deleting a child takes it out of the kit; the kit keeps its other child.
                Apply(conn, udfCache, Tool(203, 7, deactivated: true));
                // After tool 203 is applied with its deactivated flag set, only the 200:202 row
                // remains.
                Assert.Equal(new[] { "200:202" }, Rows().Select(r => $"{r[0]}:{r[1]}"));
            }
        }

        [Fact]
        public void TwoToolsOfOneBatchCannotClaimTheSameCompartment()
        {
            using (var conn = mDb.Open())
            using (var udfCache = new UdfCacheManager(mDb.ConnectionString))
            {
                new MasterToolDb(conn, false, udfCache).Add(new WcfMasterTool { Id = 9, PartNumber = "HX-4", Description = "Hex key" });
                foreach (var id in new[] { 301, 302 })
                    Apply(conn, udfCache, new WcfTool(id, false, 9, 0, 11, 11, null, null, "C-" + id, null, null, null, 1, null, null, null));
                // Adds the compartment that both updates below claim by number 3.
                new CompartmentDb(conn, false, true).Add(new WcfCompartment(1, 11, CompartmentTypes.FlexHub_Inventory, 3));

                // Validating the two updates as one batch lets the second claim be checked against
                // the first, since neither tool is stored in that compartment yet.
                var errors = new[] { new WcfToolChangeUpdate(301, compartmentNumberUpdate: 3), new WcfToolChangeUpdate(302, compartmentNumberUpdate: 3) }.Validate(conn, udfCache);
                // Exactly one FieldDataMismatch is reported, and it is for 302, the later of the
                // two; 301 gets none.
                Assert.Equal(302, Assert.Single(errors, e => e.Type == ValidationErrorTypes.FieldDataMismatch).ItemId);
            }
        }

        /// <summary>
        /// Applies one tool change the way the device does: it builds a ToolUpdater for the tool
        /// and optional kit children, validates with a LogInfo, then calls ManageUpdate with the
        /// same LogInfo. Any validation error fails the test before anything is written, so each
        /// Apply call here must be valid on its own.
        /// </summary>
        private static void Apply(System.Data.Common.DbConnection conn, UdfCacheManager udfCache, WcfTool tool, WcfToolsParentChild[] kitTools = null)
        {
            var updater = new ToolUpdater(new WcfToolUpdate { ToolID = tool.ID, Tool = tool, KitTools = kitTools }, udfCache, false, false);
            var logInfo = new LogInfo(conn, -1, DateTime.UtcNow);
            Assert.Empty(updater.Validate(logInfo));
            updater.ManageUpdate(logInfo);
        }
    }

    public class EmployeeGroupTests : IClassFixture<DeviceDatabaseFixture>
    {
        private readonly DeviceDatabaseFixture mDb;

        public EmployeeGroupTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void GroupChangeOnTheServiceLeavesItsEvents()
        {
            using (var conn = mDb.Open())
            {
                new EmployeeDb(conn, false).Add(new WcfEmployee { Id = 8, FirstName = "Bo", LastName = "Ng", HomeLocationId = 10 });
                new GroupDb(conn).Add(new WcfGroup { Id = 1, Name = "Day", HomeLocationId = 10 });
                new GroupDb(conn).Add(new WcfGroup { Id = 2, Name = "Night", HomeLocationId = 10 });
                new EmployeesGroupsDb(conn).Add(new WcfIdRelation { Id1 = 8, Id2 = 1 });

                // As the service's EmployeeUpdater applies the employee's groups: leaves 1, joins 2.
                var employee = new EmployeeDb(conn, false).GetById(8);
                // Groups is the full set the employee should end up in, so [2] means join 2 and
                // leave 1.
                var updater = new EmployeeUpdater(new WcfEmployeeUpdate { Employee = employee, Groups = new List<int> { 2 } }, true);
                updater.ManageUpdate(new LogInfo(conn, 3, DateTime.UtcNow));

                // Expected order: the addition of group 2 comes before the removal of group 1, and
                // both carry employee 8 and the value 10.
                var expected = new[] { (LogActions.EmployeeGroupAdded, 2, 8, 10), (LogActions.EmployeeGroupRemoved, 1, 8, 10) };
                Assert.Equal(expected, updater.RecordedEvents.Select(e => (e.Action, e.GroupID.Value, e.AffectedEmployeeId.Value, e.ParentAffEmpID.Value)));
                // The same two events must also be written to the event log table and read back by
                // GetNextBatch in the same order.
                Assert.Equal(expected, new EventLogDb(conn).GetNextBatch().Select(e => (e.Action, e.GroupID.Value, e.AffectedEmployeeId.Value, e.ParentAffEmpID.Value)));
            }
        }
    }

    public class PendingUpdateTests : IClassFixture<DeviceDatabaseFixture>
    {
        private readonly DeviceDatabaseFixture mDb;

        public PendingUpdateTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void PendingUpdatesAreQueuedOnceAndReadInOrder()
        {
            using (var conn = mDb.Open())
            {
                var queue = new PendingUpdateDb(conn);
                var time = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
                queue.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.Tool, 100, 11, time));
                queue.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.SessionCompleted, 4, time));
                queue.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.Employee, 7, time));
                // The same update again only renews its time.
                queue.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.Tool, 100, 11, time.AddMinutes(5)));

                var all = queue.GetListOfAll();
                // The list keeps first-insertion order: the repeated tool update holds its first
                // place instead of moving to the end.
                Assert.Equal(new[] { PendingUpdateTypes.Tool, PendingUpdateTypes.SessionCompleted, PendingUpdateTypes.Employee }, all.Select(u => u.UpdateType));
                // The stored time is compared after ToUniversalTime and must equal the later time,
                // five minutes on.
                Assert.Equal(time.AddMinutes(5), all[0].TimeUpdated.ToUniversalTime());

                // As DeviceServiceConnectionManager flushes: the top one is sent, then deleted.
                var top = queue.GetTopPriority();
                // The top-priority entry here is the first one GetListOfAll returns.
                Assert.Equal(all[0].ID, top.ID);
                // Delete returns true once the entry is removed, and the next entry, the session
                // update, becomes top.
                Assert.True(queue.Delete(top));
                Assert.Equal(PendingUpdateTypes.SessionCompleted, queue.GetTopPriority().UpdateType);
            }
        }
    }

    public class EventLogTests : IClassFixture<DeviceDatabaseFixture>
    {
        private readonly DeviceDatabaseFixture mDb;

        public EventLogTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void EventLogIsWrittenReadByDateAndPurged()
        {
            using (var conn = mDb.Open())
            {
                var eventDb = new EventLogDb(conn);
                var old = new DateTime(2024, 1, 10, 9, 0, 0, DateTimeKind.Utc);
                var recent = new DateTime(2024, 6, 10, 9, 0, 0, DateTimeKind.Utc);
                // One event with ToolId, Drawer, RoiID and WorkOrder filled in, dated months
                // before the two session events added together below.
                eventDb.AddEventLog(new WcfEventLog { EventTime = old, Action = LogActions.ToolReturned, ToolId = 100, Drawer = 2, RoiID = 9, LocationSourceID = 11, EmployeeId = 7, WorkOrder = "WO-1" });
                eventDb.AddEventLogs(new List<WcfEventLog>
                {
                    new WcfEventLog { EventTime = recent, Action = LogActions.SessionCompleted, EmployeeId = 7, SessionID = 4 },
                    new WcfEventLog { EventTime = recent.AddMinutes(1), Action = LogActions.SessionCompleted, EmployeeId = 7, SessionID = 5 }
                });

                // GetNextBatch returns all three rows, whether they were added singly or as a
                // list.
                var batch = eventDb.GetNextBatch();
                Assert.Equal(3, batch.Count);
                var first = batch.Single(e => e.Action == LogActions.ToolReturned);
                Assert.Equal((100, 2, 9, "WO-1"), (first.ToolId.Value, first.Drawer.Value, first.RoiID.Value, first.WorkOrder));

                // A window of one day on each side of the old event, filtered by action codes
                // passed as ints, matches only that event; the two later ones fall outside it.
                var older = eventDb.GetByTimeRange(old.AddDays(-1), old.AddDays(1), new[] { (int)LogActions.ToolReturned, (int)LogActions.SessionCompleted });
                Assert.Equal(first.ID, Assert.Single(older).ID);

                // Purging by date is SQL Server's (the service's); the device purges what it has
                // sent, by id.
                Assert.Throws<NotSupportedException>(() => eventDb.DeleteByMaxDate(recent));
                // Deleting up to the highest id in the batch removes everything read, leaving the
                // next batch empty.
                eventDb.DeleteIdAndBelow(batch.Max(e => e.ID));
                Assert.Empty(eventDb.GetNextBatch());
            }
        }
    }

    public class ValidatorTests : IClassFixture<DeviceDatabaseFixture>
    {
        private readonly DeviceDatabaseFixture mDb;

        public ValidatorTests(DeviceDatabaseFixture db)
        {
            mDb = db;
        }

        [Fact]
        public void ProfileWithoutNameOrWithATakenNameIsRefused()
        {
            using (var conn = mDb.Open())
            {
                // Profile 20 holds the name that the duplicate check below collides with.
                new ProfileDb(conn).Add(new WcfProfile { Id = 20, Name = "Inspector" });

                // A name of only spaces counts as missing: the single error is a Null error on the
                // Name field.
                var missing = Assert.Single(new WcfProfile { Id = 21, Name = "  " }.Validate(conn, false));
                Assert.Equal((ValidationErrorTypes.Null, FieldTypes.Name), (missing.Type, missing.Field));

                // A different id with the taken name gives NotUnique and reports 20 as the owner
                // of the name.
                var duplicate = Assert.Single(new WcfProfile { Id = 21, Name = "Inspector" }.Validate(conn, false));
                Assert.Equal((ValidationErrorTypes.NotUnique, 20), (duplicate.Type, duplicate.UniqueOwnerId));

                // Profile 20 validating its own name is not a duplicate, so uniqueness is judged
                // against other ids.
                Assert.Empty(new WcfProfile { Id = 20, Name = "Inspector" }.Validate(conn, false));
            }
        }
    }
}
