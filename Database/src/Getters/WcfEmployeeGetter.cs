/*
 * Reads employees from the Employees table and maps each row to a WcfEmployee together with its
 * permanent and temporary badge. Every query gets the two LEFT JOINs on Badges from
 * GetJoinedGetters, so employees without a badge still come back, with null badge fields.
 * Filtering arrives in one of two ways. GetExtendedFilteringHandler defers to AddFiltering, which
 * appends to lists shared with the caller. Dedicated methods build joins, EXISTS subqueries or
 * per-location permission checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfEmployeeGetter : AbstractGetter<WcfEmployee>
    {
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "Deactivated",
            "LastName",
            "FirstName",
            "MiddleInitial",
            "Title",
            "DisplayName",
            "CustomerID",
            "UserName",
            "HomeLocationID",
            "ShiftID",
            "ImageUpdated",
            "Email",
            "CellPhone",
            "Carrier",
            "Language"
        };

        public WcfEmployeeGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table
        {
            get { return "Employees"; }
        }

        protected override string LocalAlias
        {
            get { return "e"; }
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            return new List<IQueryBuilder>
            {
                GetBadgeJoin(),
                GetTemporaryBadgeJoin()
            };
        }

        /// <summary>
        /// Handles only a bare root key with no further path; any other shape, or any other root,
        /// returns null.
        /// </summary>
        internal override Action GetExtendedFilteringHandler(string parameterRoot, List<string> parameterResidualPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
        {
            if (parameterResidualPath.Count > 0) return null;

            string customerId = null;
            string email = null;
            // Root names are compared exactly, so only the lowercase "customerid" and "email" are
            // recognized.
            switch (parameterRoot)
            {
                case "customerid":
                    customerId = filterValue;
                    break;

                case "email":
                    email = filterValue;
                    break;

                default:
                    return null;
            }

            // Returns an action instead of filtering at once; the captured filter, parameter and
            // join lists are extended only when the caller invokes it, and homeLocationId is
            // always null on this path.
            return () => AddFiltering(filters, parameters, additionalJoins, customerId, null, email);
        }

        /// <summary>
        /// Appends to the caller's lists in place; each argument left at its default adds nothing.
        /// </summary>
        internal void AddFiltering(
            List<string> filters, List<DbParameter> parameters, List<string> additionalJoins,
            string customerId = null, int? homeLocationId = null, string email = null)
        {
            if (homeLocationId.HasValue)
            {
                // Keeps employees whose home location has the given location as an ancestor in
                // LocationsClosure.
                additionalJoins.Add("INNER JOIN LocationsClosure lc ON lc.Descendant = " + Alias + ".HomeLocationId ");
                filters.Add("lc.Ancestor = " + "@homeLocationId");
                parameters.Add(DalFactory.GetDbParameter("@homeLocationId", SqlDbType.Int, homeLocationId.Value));
            }

            // An empty customer ID still adds a filter, which matches only an empty CustomerID; an
            // empty email, checked below, adds no filter at all.
            if (customerId != null)
            {
                filters.Add(Alias + ".CustomerID = @customerId");
                parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));
            }

            if (!string.IsNullOrEmpty(email))
            {
                filters.Add(Alias + ".Email = @email");
                parameters.Add(DalFactory.GetDbParameter("@email", SqlDbType.NVarChar, email));
            }
        }

        public List<WcfEmployee> FilterByIssuedToolAndToolHomeLocationId(int locationId)
        {
            // Keeps employees with at least one issued tool whose home location or issue location
            // lies under @locationId in LocationsClosure; building the closure alias from Alias
            // keeps it apart from the lc alias used in AddFiltering.
            var filters = @"
EXISTS (SELECT 1 FROM IssuedTools
INNER JOIN Tools ON Tools.ID = IssuedTools.ToolID
INNER JOIN LocationsClosure AS " + Alias + @"_LocationsClosure ON " + Alias + @"_LocationsClosure.Ancestor = @locationId
    AND (" + Alias + @"_LocationsClosure.Descendant = Tools.HomeLocationID OR " + Alias + @"_LocationsClosure.Descendant = IssuedTools.LocationID)
WHERE EmployeeID = " + Alias + ".ID)";
            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId)
            };

            return Get(GetDbQuery(filters), parameters);
        }

        public List<WcfEmployee> FilterByPermissionAtAllLocations(Permissions permission, List<int> locationIds)
        {
            // The check SQL is built once and reused for every location, with each run binding a
            // new @locationId value.
            var permissionCheckStatement = LocationTreeDb.CreatePermissionCheckQuery(Alias + ".ID", "@locationId", permission);

            var allResults = new List<WcfEmployee>();
            foreach (var locationId in locationIds)
            {
                var parameters = new List<DbParameter>
                {
                    DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId)
                };
                // Wrapping the check as 0 <> (...) keeps the employees for whom it yields a
                // nonzero value.
                allResults.AddRange(Get(GetDbQuery("0 <> (" + permissionCheckStatement + ")"), parameters));
            }

            // Keeps employees returned once per location, meaning they passed the check
            // everywhere. With locations [3, 8], an employee returned for both forms a group of
            // two and stays, while one returned only for 3 forms a group of one and is dropped. An
            // empty location list runs no queries and gives an empty result.
            var filtered = allResults
                .GroupBy(e => e.Id)
                .Where(grp => grp.Count() == locationIds.Count)
                .Select(grp => grp.First())
                .ToList();
            return filtered;
        }

        public List<WcfEmployee> FilterByCertificationId(int certificationId)
        {
            // The certification condition sits in the ON clause of the inner join, so no WHERE
            // filter is needed and null is passed for filters.
            var additionJoins = "INNER JOIN EmployeeCertifications ec ON " + Alias + ".ID = ec.EmployeeId AND ec.CertificationId = @certificationId";
            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@certificationId", SqlDbType.Int, certificationId)
            };
            return Get(GetDbQuery(null, additionJoins), parameters);
        }

        public List<WcfEmployee> FilterByHasAssignedTool()
        {
            // DISTINCT keeps each employee to one joined row, however many tools are assigned to
            // them.
            var additionalJoins = "INNER JOIN (SELECT DISTINCT EmployeeId FROM AssignedTools) q ON q.EmployeeId = " + Alias + ".ID";
            return Get(GetDbQuery(null, additionalJoins), null);
        }

        public override WcfEmployee ExtractFromDataReader(DbDataReader dr)
        {
            // Reads the ID here and defers to the internal overload, which also accepts an ID
            // obtained elsewhere.
            return ExtractFromDataReader(dr, ReadNullableInt(dr, "ID"));
        }

        internal WcfEmployee ExtractFromDataReader(DbDataReader dr, int? empId)
        {
            // A null ID yields null instead of an employee.
            if (!empId.HasValue) return null;

            // The names read here (badge, tempBadge and tempEndTime) match the suffixes of the
            // column aliases selected by the two badge joins below.
            var tempBadge = ReadString(dr, "tempBadge");
            WcfTemporaryBadge wcfTemporaryBadge = null;
            // A temporary badge object is built only when the temporary badge text is non-blank;
            // otherwise TemporaryBadge stays null.
            if (!string.IsNullOrWhiteSpace(tempBadge))
            {
                wcfTemporaryBadge = new WcfTemporaryBadge
                {
                    Badge = tempBadge,
                    EmployeeId = empId.Value,
                    EndTime = ReadDateTime(dr, "tempEndTime")
                };
            }

            var wcfEmployee = new WcfEmployee
            {
                Id = empId.Value,
                Deactivated = ReadBoolean(dr, "Deactivated"),
                LastName = ReadString(dr, "LastName"),
                FirstName = ReadString(dr, "FirstName"),
                MiddleInitial = ReadString(dr, "MiddleInitial"),
                Title = ReadString(dr, "Title"),
                DisplayName = ReadString(dr, "DisplayName"),
                CustomerId = ReadString(dr, "CustomerID"),
                UserName = ReadString(dr, "UserName"),
                HomeLocationId = ReadInt(dr, "HomeLocationID"),
                ShiftId = ReadNullableInt(dr, "ShiftID"),
                ImageUpdated = ReadNullableDateTime(dr, "ImageUpdated"),
                Email = ReadString(dr, "Email"),
                CellPhone = ReadString(dr, "CellPhone"),
                Carrier = ReadNullableInt(dr, "Carrier"),
                Badge = ReadString(dr, "badge"),
                TemporaryBadge = wcfTemporaryBadge
            };

            var languageValue = ReadNullableInt(dr, "Language");
            // A null Language column stays null instead of being cast to an enum value.
            wcfEmployee.Language = languageValue.HasValue ? (Languages?)languageValue.Value : null;

            return wcfEmployee;
        }

        private IQueryBuilder GetBadgeJoin()
        {
            // Temporary = 0 limits this join to permanent badges, and because it is a LEFT JOIN,
            // employees without one are kept.
            var alias = Alias + "_b";
            return new BasicQueryBuilder(
                "LEFT JOIN Badges AS " + alias + " ON " + alias + ".EmployeeId = " + Alias + ".Id AND " + alias + ".Temporary = 0",
                alias + ".badge AS " + Alias + "_badge",
                null);
        }

        private IQueryBuilder GetTemporaryBadgeJoin()
        {
            // Temporary = 1 selects the temporary badge and its end time, which
            // ExtractFromDataReader combines into a WcfTemporaryBadge.
            var alias = Alias + "_tb";
            return new BasicQueryBuilder(
                "LEFT JOIN Badges AS " + alias + " ON " + alias + ".EmployeeId = " + Alias + ".Id AND " + alias + ".Temporary = 1",
                @"
                        " + alias + ".badge AS " + Alias + @"_tempBadge,
                        " + alias + ".EndTime AS " + Alias + "_tempEndTime",
                null);
        }
    }
}
