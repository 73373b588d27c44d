using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads tools for display: each tool with its master tool and home location, and then its
    /// statuses (with their types and the employees who set them).
    /// </summary>
    public class WcfToolDisplayGetter : AbstractGetter<WcfToolDisplay>
    {
        private WcfToolGetter mToolGetter;
        private WcfMasterToolGetter mMasterToolGetter;
        private WcfLocationGetter mHomeLocationGetter;

        /// <summary>
        /// The joined getters are made by the base constructor, before udfCache could be kept, so
        /// the master tool's user-defined fields are read from the database.
        /// </summary>
        public WcfToolDisplayGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
            : base(dbConnection, null, null)
        {
        }

        public override string Table { get; } = "Tools";
        protected override string LocalAlias { get; } = "tdsp";
        protected override List<string> ColumnNames { get; } = new List<string> { "ID" };

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mToolGetter = new WcfToolGetter(mDbConnection, Alias, "ID = " + Alias + ".ID");
            mMasterToolGetter = new WcfMasterToolGetter(mDbConnection, null, Alias, "ID = " + Alias + ".MasterToolID");
            mHomeLocationGetter = new WcfLocationGetter(mDbConnection, Alias, "ID = " + Alias + ".HomeLocationID");
            return new List<IQueryBuilder> { mToolGetter, mMasterToolGetter, mHomeLocationGetter };
        }

        public override WcfToolDisplay ExtractFromDataReader(DbDataReader dr)
        {
            if (ReadNullableInt(dr, "ID") == null)
                return null;
            return new WcfToolDisplay
            {
                Tool = mToolGetter.ExtractFromDataReader(dr),
                MasterTool = mMasterToolGetter.ExtractFromDataReader(dr),
                HomeLocation = mHomeLocationGetter.ExtractFromDataReader(dr)
            };
        }

        /// <summary>
        /// After the tools are read, each gets its statuses; a tool with none keeps a null list.
        /// </summary>
        protected override List<WcfToolDisplay> Get(string dbQuery, List<DbParameter> parameters, Action<DbDataReader> additionalExtract = null)
        {
            var displays = base.Get(dbQuery, parameters, additionalExtract);
            var statusGetter = new WcfToolStatusGetter(mDbConnection);
            var statusTypes = new WcfStatusTypeGetter(mDbConnection).GetPrimaryKeyCache();
            var employees = new WcfEmployeeGetter(mDbConnection).GetPrimaryKeyCache();
            foreach (var display in displays)
            {
                var statuses = statusGetter.FilterByToolId(display.Tool.ID).Select(ts => new WcfToolStatusDisplay
                {
                    ToolStatus = ts,
                    StatusType = statusTypes.Get(ts.StatusID),
                    Employee = ts.EmployeeID == null ? null : employees.Get(ts.EmployeeID.Value)
                }).ToList();
                display.Status = statuses.Count == 0 ? null : statuses;
            }
            return displays;
        }

        private List<WcfToolDisplay> Filter(List<string> filters, string joins, params DbParameter[] parameters)
        {
            return Get(GetDbQuery(filters, joins), parameters.ToList());
        }

        private string IssuedJoin => $"INNER JOIN IssuedTools issued ON issued.ToolID = {Alias}.ID";

        /// <summary>
        /// A drop-off candidate has no tool-in-process row, or one with no compartment,
        /// destination or tracking bag yet.
        /// </summary>
        private string DropOffCandidateJoin => $"LEFT JOIN ToolsInProcess tip ON tip.ToolID = {Alias}.ID";

        private static readonly List<string> DropOffCandidateFilters = new List<string>
        {
            "tip.Compartment IS NULL", "tip.DestLocationId IS NULL", "tip.TrackingID IS NULL"
        };

        public List<WcfToolDisplay> FilterByIssuedToEmployee(int employeeId)
        {
            return Filter(new List<string> { "issued.EmployeeID = @employeeId" }, IssuedJoin,
                DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
        }

        public List<WcfToolDisplay> FilterByIssuedToEmployeeAndDropOffCandidate(int employeeId)
        {
            return Filter(new List<string> { "issued.EmployeeID = @employeeId" }.Concat(DropOffCandidateFilters).ToList(), IssuedJoin + "\n" + DropOffCandidateJoin,
                DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
        }

        /// <summary>
        /// As FilterByIssuedToEmployeeAndDropOffCandidate, limited to tools whose home location
        /// the requesting employee holds any of the given permissions at.
        /// </summary>
        public List<WcfToolDisplay> FilterByIssuedToEmployeeAndDropOffCandidateAndPermission(int employeeId, int requestingEmployeeId, Permissions permissions)
        {
            var checks = Enum.GetValues(typeof(Permissions)).Cast<Permissions>().Distinct()
                .Where(p => p != Permissions.None && permissions.HasFlag(p))
                .Select(p => "0 <> (" + LocationTreeDb.CreatePermissionCheckQuery("@requestingEmployeeId", Alias + ".HomeLocationID", p) + ")");
            var filters = new List<string> { "issued.EmployeeID = @employeeId", "(" + string.Join(" OR ", checks) + ")" };
            return Filter(filters.Concat(DropOffCandidateFilters).ToList(), IssuedJoin + "\n" + DropOffCandidateJoin,
                DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId),
                DalFactory.GetDbParameter("@requestingEmployeeId", SqlDbType.Int, requestingEmployeeId));
        }

        /// <summary>
        /// The tools in process in the tracking bag.
        /// </summary>
        public List<WcfToolDisplay> FilterByTrackingId(int trackingId)
        {
            return Filter(new List<string> { "bagged.TrackingID = @trackingId" }, $"INNER JOIN ToolsInProcess bagged ON bagged.ToolID = {Alias}.ID",
                DalFactory.GetDbParameter("@trackingId", SqlDbType.Int, trackingId));
        }
    }
}
