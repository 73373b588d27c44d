/*
 * Reads employee update records (an employee, their PIN, location-profile pairs, group ids and
 * certification ids) through one main query and two follow-up queries. The main query joins
 * employee, PIN and location-profile rows, and ExtractFromDataReader folds consecutive rows of the
 * same employee into one item. The group and certification queries each join the employee table to
 * one one-to-many table, and their extractors find the already-built item by employee id and
 * append ids to it. The employee and PIN getters are only created in GetJoinedGetters, so Table,
 * PrimaryKey, FilterBy and every extractor depend on it having run first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfEmployeeUpdateGetter : AbstractMultiQueryGetter<WcfEmployeeUpdate>
    {
        #region Setup

        /// <summary>
        /// Created in GetJoinedGetters and reused by the follow-up queries, so all three queries
        /// read the employee id from the same columns.
        /// </summary>
        private WcfEmployeeGetter mWcfEmployeeGetter;
        private WcfEmployeePinGetter mWcfEmployeePinGetter;

        protected override string LocalAlias { get; } = "eu";

        /// <summary>
        /// Empty, because every selected column comes from the joined getters and builders.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>(0);

        public WcfEmployeeUpdateGetter(DbConnection dbConnection) : base(dbConnection, null) {}

        #endregion Setup

        #region Getter Specifics

        public override string Table
        {
            get { return mWcfEmployeeGetter.Table; }
        }

        protected override string TableWithAlias
        {
            // The employee table is aliased with the employee getter's own alias, so the columns
            // that getter selects and reads resolve against this FROM clause.
            get { return Table + " AS " + mWcfEmployeeGetter.Alias; }
        }

        internal override string PrimaryKey
        {
            get { return mWcfEmployeeGetter.PrimaryKey; }
        }

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfEmployeeGetter.GetPrimaryKeyFilters(key);
        }

        protected override int GetPrimaryKey(WcfEmployeeUpdate item)
        {
            // The key is the employee id, which is the same value the group and certification
            // extractors use to look items up in itemDictionary.
            return item.Employee.Id;
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfEmployeeGetter = new WcfEmployeeGetter(mDbConnection, Alias);
            // The PIN getter is joined on EmployeeId matching the employee row's ID.
            mWcfEmployeePinGetter = new WcfEmployeePinGetter(mDbConnection, Alias, "EmployeeId = " + mWcfEmployeeGetter.Alias + ".ID");

            // The LEFT JOIN keeps employees with no location profile; their LocationId comes back
            // null and the extractor then adds no relation.
            return new List<IQueryBuilder>
            {
                mWcfEmployeeGetter,
                mWcfEmployeePinGetter,
                new BasicQueryBuilder(@"LEFT JOIN Employees_Locations_Profiles ON Employees_Locations_Profiles.EmployeeId = " + mWcfEmployeeGetter.Alias + @".ID",
@"
                        Employees_Locations_Profiles.LocationId AS " + Alias + @"_LocationId,
                        Employees_Locations_Profiles.ProfileId AS " + Alias + @"_ProfileId")
            };
        }

        protected override List<MultiQuery> GetMultiQueryJoinedGetter()
        {
            // Each follow-up query repeats the employee getter so its extractor can read the
            // employee id and match the row to an item from the main query. The LEFT JOIN yields
            // one null-id row for employees without groups or certifications.
            return new List<MultiQuery>
            {
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder>
                    {
                        mWcfEmployeeGetter,
                        new BasicQueryBuilder(@"LEFT JOIN Employees_Groups ON Employees_Groups.EmployeeId = " + mWcfEmployeeGetter.Alias + @".ID",
                                                      "Employees_Groups.GroupId AS " + Alias + "_GroupId")
                    },
                    Extractor = x => ExtractFromDataReader_Groups(x.Item1, x.Item2, x.Item3)
                },
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder>
                    {
                        mWcfEmployeeGetter,
                        new BasicQueryBuilder(@"LEFT JOIN EmployeeCertifications ON EmployeeCertifications.EmployeeId = " + mWcfEmployeeGetter.Alias + @".ID",
                                                      "EmployeeCertifications.CertificationId AS " + Alias + "_CertificationId")
                    },
                    Extractor = x => ExtractFromDataReader_Certifications(x.Item1, x.Item2, x.Item3)
                }
            };
        }

        #endregion Getter Specifics

        #region Utility

        /// <summary>
        /// Delegates all filter, parameter and join building to the employee getter, then pages
        /// through GetAll. The out count is what GetAll reports.
        /// </summary>
        public List<WcfEmployeeUpdate> FilterBy(int offset, int limit, out int count, string customerId = null, int? homeLocationId = null, string email = null)
        {
            var filters = new List<string>();
            var parameters = new List<DbParameter>();
            var additionalJoins = new List<string>();

            mWcfEmployeeGetter.AddFiltering(filters, parameters, additionalJoins, customerId, homeLocationId, email);

            return GetAll(offset, limit, out count, additionalJoins, filters: filters, parameters: parameters);
        }

        protected override bool SingleItemRequiresMutipleReads
        {
            get { return true; }
        }

        public override WcfEmployeeUpdate ExtractFromDataReader(DbDataReader dr)
        {
            // One item can span several rows here, so reading must go through the overload that
            // merges rows into the item list.
            throw new NotSupportedException();
        }

        // A hideous exception and weird handling of this class / its multuple queries because of the need for one-to-many relations to multiple objects
        public override WcfEmployeeUpdate ExtractFromDataReader(DbDataReader dr, List<WcfEmployeeUpdate> items, WcfEmployeeUpdate lastItem)
        {
            // A row with no employee id produces no item.
            var empId = mWcfEmployeeGetter.ExtractIdFromDataReader(dr);
            if (empId == null)
                return null;

            WcfEmployeeUpdate item;
            // Rows of one employee must arrive consecutively, since only lastItem is compared. For
            // example, rows (5, loc 1, prof 2), (5, loc 3, prof 4), (7, null) give employee 5 two
            // relations and employee 7 none.
            if (lastItem == null || lastItem.Employee.Id != empId)
            {
                // A missing PIN row is replaced by WcfEmployeePin.CreateDeleteDefault for this
                // employee. The lists start empty so the follow-up extractors can append to them.
                item = new WcfEmployeeUpdate
                {
                    Employee = mWcfEmployeeGetter.ExtractFromDataReader(dr, empId.Value),
                    EmployeePin = mWcfEmployeePinGetter.ExtractFromDataReader(dr) ?? WcfEmployeePin.CreateDeleteDefault(empId.Value),
                    Groups = new List<int>(),
                    LocationProfiles = new List<WcfProfileRelation>(),
                    Certifications = new List<int>()
                };
                // The item is added only on the employee's first row; later rows just extend it.
                items.Add(item);
            }
            else
                item = lastItem;

            // ProfileId is read only when a location is present, so the null row of an employee
            // without profiles adds nothing.
            var locationId = ReadNullableInt(dr, "LocationId");
            if (locationId != null)
            {
                item.LocationProfiles.Add(new WcfProfileRelation
                {
                    TargetID = locationId.Value,
                    ProfileID = ReadInt(dr, "ProfileId")
                });
            }

            return item;
        }

        public WcfEmployeeUpdate ExtractFromDataReader_Groups(DbDataReader dr, IDictionary<int, WcfEmployeeUpdate> itemDictionary, WcfEmployeeUpdate lastItem)
        {
            var empId = mWcfEmployeeGetter.ExtractIdFromDataReader(dr);
            if (empId == null)
                return null;

            WcfEmployeeUpdate item;

            // The dictionary indexer throws KeyNotFoundException if the employee was not produced
            // by the main query.
            if (lastItem == null || lastItem.Employee.Id != empId)
                item = itemDictionary[empId.Value];
            else
                item = lastItem;

            // A null GroupId comes from the LEFT JOIN for an employee with no groups and is
            // skipped.
            var groupId = ReadNullableInt(dr, "GroupId");
            if (groupId != null)
                item.Groups.Add(groupId.Value);

            return item;
        }

        public WcfEmployeeUpdate ExtractFromDataReader_Certifications(DbDataReader dr, IDictionary<int, WcfEmployeeUpdate> itemDictionary, WcfEmployeeUpdate lastItem)
        {
            var empId = mWcfEmployeeGetter.ExtractIdFromDataReader(dr);
            if (empId == null)
                return null;

            WcfEmployeeUpdate item;

            if (lastItem == null || lastItem.Employee.Id != empId)
                item = itemDictionary[empId.Value];
            else
                item = lastItem;

            // Same as the group extractor: null means the employee has no certifications.
            var certId = ReadNullableInt(dr, "CertificationId");
            if (certId != null)
                item.Certifications.Add(certId.Value);

            return item;
        }

        #endregion Utility
    }
}
