/*
 * Maps rows of the Categories table to WcfCategory objects holding the ID and name.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfCategoryGetter : AbstractGetter<WcfCategory>
    {
        public override string Table { get; } = "Categories";
        protected override string LocalAlias { get; } = "cat";

        protected override List<string> ColumnNames { get; } = new List<string>
            {"ID",
            "Name"
        };

        public WcfCategoryGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        public WcfCategory ExtractFromDataReader(DbDataReader dr, int id)
        {
            return new WcfCategory(id, ReadString(dr, "Name"));
        }

        public override WcfCategory ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID, as an unmatched left join gives, yields null instead of a category.
            // Otherwise the name is read by the overload that takes the ID.
            var id = ExtractIdFromDataReader(dr);
            if (id == null)
                return null;
            return ExtractFromDataReader(dr, id.Value);
        }
    }
}
