/*
 * Reads the temporary rows of the Badges table as WcfTemporaryBadge objects, keyed by employee
 * rather than by a row ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads the temporary badges (Badges rows marked Temporary), one per employee.
    /// </summary>
    public class WcfTemporaryBadgeGetter : AbstractGetter<WcfTemporaryBadge>
    {
        public WcfTemporaryBadgeGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table { get; } = "Badges";
        protected override string LocalAlias { get; } = "tmpb";
        protected override List<string> ColumnNames { get; } = new List<string> { "EmployeeId", "Badge", "EndTime" };

        /// <summary>
        /// This condition keeps permanent badges, which share the same table, out of the results.
        /// </summary>
        protected override string Filter_AllQueries => $"{Alias}.Temporary = 1";

        /// <summary>
        /// The key column is EmployeeId, so with the alias tmpb the key is read as tmpb_EmployeeId.
        /// </summary>
        internal override string PrimaryKey => Alias + "_EmployeeId";

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>(Alias + ".EmployeeId = @targetId", DalFactory.GetDbParameter("@targetId", SqlDbType.Int, key))
            };
        }

        public override WcfTemporaryBadge ExtractFromDataReader(DbDataReader dr)
        {
            // A null EmployeeId yields null.
            var employeeId = ReadNullableInt(dr, "EmployeeId");
            if (employeeId == null)
                return null;
            return new WcfTemporaryBadge
            {
                EmployeeId = employeeId.Value,
                Badge = ReadString(dr, "Badge"),
                EndTime = ReadDateTime(dr, "EndTime")
            };
        }
    }
}
