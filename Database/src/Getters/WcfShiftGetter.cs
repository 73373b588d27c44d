/*
 * Maps Shifts rows to WcfShift objects and adds one lookup by name.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads the work shifts employees belong to.
    /// </summary>
    public class WcfShiftGetter : AbstractGetter<WcfShift>
    {
        public WcfShiftGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table { get; } = "Shifts";
        protected override string LocalAlias { get; } = "sh";
        /// <summary>
        /// StartTime, EndTime and DayCode are read as plain ints; this getter does not interpret
        /// them.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string> { "ID", "Name", "StartTime", "EndTime", "DayCode" };

        /// <summary>
        /// The shift with the name, or null.
        /// </summary>
        public WcfShift GetByName(string name)
        {
            // The name is bound as an NVarChar parameter rather than pasted into the SQL.
            // FirstOrDefault returns null when no shift has the name, and the first row read when
            // several do.
            return Get(GetDbQuery($"{Alias}.Name = @name"),
                new List<DbParameter> { DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name) }).FirstOrDefault();
        }

        public override WcfShift ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID yields null.
            var id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;
            return new WcfShift
            {
                Id = id.Value,
                Name = ReadString(dr, "Name"),
                StartTime = ReadInt(dr, "StartTime"),
                EndTime = ReadInt(dr, "EndTime"),
                DayCode = ReadInt(dr, "DayCode")
            };
        }
    }
}
