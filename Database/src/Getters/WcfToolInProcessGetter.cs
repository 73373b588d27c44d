/*
 * Reads ToolsInProcess rows into WcfToolInProcess objects and adds display names from joined
 * tables. GetJoinedGetters supplies three LEFT JOINs to Employees, for the originator, responsible
 * and destination employees. It also adds a chain through IssuedTools to the employee holding the
 * tool and a join to Locations for the location name. Each join selects a column whose name
 * ExtractFromDataReader reads back. Filter methods either use the inherited FilterByAlternate and
 * GetByAlternate helpers or build their own condition and parameter for Get.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfToolInProcessGetter : AbstractGetter<WcfToolInProcess>
    {
        #region Name Constants

        /// <summary>
        /// The display names and issued-to values read in ExtractFromDataReader are not in this
        /// list; they come from the joins.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>() { "ID", "ToolID", "PersonalToolID", "TrackingID", "StartTime", "OriginatorID", "LocationID", "RespEmpID", "Compartment", "DestLocationId", "DestEmpId" };

        #endregion

        #region Constructors

        public WcfToolInProcessGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {}
        #endregion

        #region Properties

        public override string Table
        {
            get { return "ToolsInProcess"; }
        }

        protected override string LocalAlias
        {
            get { return "tip"; }
        }

        #endregion

        #region Overrides

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // All of these are LEFT JOINs, so an in-process row is still returned when an
            // employee, issued tool or location is missing, with the matching name null.
            return new List<IQueryBuilder> { OriginatorJoin(), RespEmpJoin(), DestEmpJoin(), IssuedToolJoin(), BayLocationJoin() };
        }

        #endregion

        #region Custom Getters


        public List<WcfToolInProcess> FilterByTrackingId(int filterById)
        {
            return FilterByAlternate("TrackingID", filterById);
        }

        public WcfToolInProcess GetByToolId(int targetId)
        {
            return GetByAlternate("ToolID", targetId);
        }

        public WcfToolInProcess GetByPersonalToolId(int targetId)
        {
            return GetByAlternate("PersonalToolID", targetId);
        }

        public List<WcfToolInProcess> FilterByLocationIdOrDestLocationId(int locationId)
        {
            string dbFilter =
                Alias + ".LocationId = @filterBy" +
                " OR " +
                Alias + ".DestLocationId = @filterBy";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@filterBy", SqlDbType.Int, locationId)
            };

            return Get(GetDbQuery(dbFilter), dbParams);
        }

        public List<WcfToolInProcess> FilterByDestLocationId(int destLocationId)
        {
            return FilterByAlternate("DestLocationId", destLocationId);
        }


        public List<WcfToolInProcess> FilterByLocationId(int locationId)
        {
            return FilterByAlternate("LocationId", locationId);
        }
        
        #endregion

        #region Misc

        /// <summary>
        /// A null ID yields null rather than an object. OriginatorDisplayName reads
        /// OrignatorEmpName, the exact name OriginatorJoin selects, so the two spellings must
        /// change together.
        /// </summary>
        public override WcfToolInProcess ExtractFromDataReader(DbDataReader dr)
        {
            int? id = ReadNullableInt(dr, "ID");
            if (id == null)
            {
                return null;
            }
            else return new WcfToolInProcess
            {
                Id = (int)id,
                ToolID = ReadNullableInt(dr, "ToolID"),
                PersonalToolID = ReadNullableInt(dr, "PersonalToolID"),
                TrackingID = ReadNullableInt(dr, "TrackingID"),
                StartTime = ReadDateTime(dr, "StartTime"),
                OriginatorID = ReadInt(dr, "OriginatorID"),
                OriginatorDisplayName = ReadString(dr, "OrignatorEmpName"),
                RespEmpId = ReadInt(dr, "RespEmpID"),
                RespEmpDisplayName = ReadString(dr, "RespEmpName"),
                LocationId = ReadInt(dr, "LocationID"),
                LocationDisplayName = ReadString(dr, "LocationDisplayName"),
                IssuedToEmp = ReadNameId(dr, "IssuedToId", "IssuedToName"),
                Compartment = ReadNullableInt(dr, "Compartment"),
                DestLocationId = ReadNullableInt(dr, "DestLocationId"),
                DestEmpId = ReadNullableInt(dr, "DestEmpId"),
                DestEmpDisplayName = ReadString(dr, "DestEmpName"),
            };
        }
        #endregion

        #region Join Generators
        /// <summary>
        /// Employees is joined three times, so each join gets its own alias suffix to keep the
        /// three DisplayName columns apart.
        /// </summary>
        private IQueryBuilder OriginatorJoin()
        {
            string alias = Alias + "_OriginatorEmpTable";

            return new BasicQueryBuilder(
                "LEFT JOIN Employees as " + alias + " ON " + alias + ".ID = " + Alias + ".OriginatorID",
                alias + ".DisplayName AS " + Alias + "_OrignatorEmpName",
                null);
        }

        private IQueryBuilder RespEmpJoin()
        {
            string alias = Alias + "_RespEmpTable";

            return new BasicQueryBuilder(
                "LEFT JOIN Employees as " + alias + " ON " + alias + ".ID = " + Alias + ".RespEmpID",
                alias + ".DisplayName AS " + Alias + "_RespEmpName",
                null);
        }

        private IQueryBuilder DestEmpJoin()
        {
            string alias = Alias + "_DestEmpTable";

            return new BasicQueryBuilder(
                "LEFT JOIN Employees as " + alias + " ON " + alias + ".ID = " + Alias + ".DestEmpID",
                alias + ".DisplayName AS " + Alias + "_DestEmpName",
                null);
        }

        /// <summary>
        /// Two chained joins: IssuedTools on the row's ToolID, then Employees on that row's
        /// EmployeeID. When ToolID is null or the tool is not issued, IssuedToId and IssuedToName
        /// both come back null, and ReadNameId reads them as a pair.
        /// </summary>
        private IQueryBuilder IssuedToolJoin()
        {
            string issuedAlias = Alias + "_IssuedToolTable";
            string employeeAlias = Alias + "_IssuedToolEmpTable";

            return new BasicQueryBuilder(
                $@"
                        LEFT JOIN IssuedTools as {issuedAlias} ON {issuedAlias}.ToolID = {Alias}.ToolID
                        LEFT JOIN Employees as {employeeAlias} ON {employeeAlias}.ID = {issuedAlias}.EmployeeID",
                $@"
                        {employeeAlias}.ID AS {Alias}_IssuedToId,
                        {employeeAlias}.DisplayName AS {Alias}_IssuedToName",
                null
                );
        }

        /// <summary>
        /// Selects the location's Name under the name LocationDisplayName that
        /// ExtractFromDataReader reads.
        /// </summary>
        private IQueryBuilder BayLocationJoin()
        {
            string alias = Alias + "_LocationsTable";

            return new BasicQueryBuilder(
                "LEFT JOIN Locations as " + alias + " ON " + alias + ".ID = " + Alias + ".LocationID",
                alias + ".Name AS " + Alias + "_LocationDisplayName",
                null);
        }
        #endregion
    }
}
