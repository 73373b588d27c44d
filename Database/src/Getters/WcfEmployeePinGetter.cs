/*
 * Reads PIN rows from the EmployeePins table, keyed by EmployeeId, and maps each one to a
 * WcfEmployeePin holding the hash and salt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfEmployeePinGetter : AbstractGetter<WcfEmployeePin>
    {
        protected override List<string> ColumnNames { get; } = new List<string> { "EmployeeId", "Hash", "Salt" };

        public WcfEmployeePinGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table
        {
            get { return "EmployeePins"; }
        }

        protected override string LocalAlias
        {
            get { return "ep"; }
        }

        internal override string PrimaryKey
        {
            get { return Alias + "_EmployeeId"; }
        }

        /// <summary>
        /// Filters on EmployeeId, the same column that PrimaryKey and GetMaxId treat as the key.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>(
                    Alias + ".EmployeeId = @targetId",
                    DalFactory.GetDbParameter("@targetId", SqlDbType.Int, key))
            };
        }

        public override int GetMaxId()
        {
            // Takes the maximum over EmployeeId, since none of the columns read here is named ID.
            return GetMaxId("EmployeeId");
        }

        public override int GetNextAvailableLocalId()
        {
            // Always throws NotSupportedException, so no local ID can be allocated through this
            // getter.
            throw new System.NotSupportedException();
        }

        protected override string OrderBy
        {
            get { return base.OrderBy; }
        }

        public override WcfEmployeePin ExtractFromDataReader(DbDataReader dr)
        {
            var id = ReadNullableInt(dr, "EmployeeId");
            // A null EmployeeId yields null instead of a PIN.
            if (!id.HasValue) return null;
            return new WcfEmployeePin(id.Value, ReadString(dr, "Hash"), ReadString(dr, "Salt"));
        }
    }
}
