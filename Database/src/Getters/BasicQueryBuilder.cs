/*
 * Holds fixed SQL fragments (a parent join, a select list and extra joins) as a query builder with
 * an empty alias and no connection. That is why RefreshDbConnection does nothing.
 */
using System.Data.Common;

namespace Database.Getters
{
    public class BasicQueryBuilder : IQueryBuilder
    {
        public string Alias { get; } = string.Empty;

        public BasicQueryBuilder(string joinToParent, string selects = null, string joins = null)
        {
            JoinToParent = joinToParent;
            Selects = selects;
            Joins = joins;
        }

        public string JoinToParent { get; }

        public string Selects { get; }

        public string Joins { get; }

        public void RefreshDbConnection(DbConnection newConnection) { }
    }
}
