using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads issue rules keyed by CategoryId rather than a separate id column.
    /// </summary>
    public class WcfIssueRuleGetter : AbstractGetter<WcfIssueRule>
    {
        public override string Table { get; } = "IssueRules";
        protected override string LocalAlias { get; } = "ir";

        /// <summary>
        /// The column names that will be selected.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>()
        {
            "CategoryId", "Name", "RuleSerialized"
        };

        /// <summary>
        /// Initializes the issue rule getter object with the database connection.
        /// </summary>
        /// <param name="dbConnection"></param>
        public WcfIssueRuleGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        #region query builder

        /// <summary>
        /// Gets the database table primary key with the alias.
        /// </summary>
        internal override string PrimaryKey { get { return Alias + "_CategoryId"; } }

        /// <summary>
        /// Returns the filtering string to get an object with the provided primary key.
        /// </summary>
        /// <param name="key">The primary key used in the filtering string.</param>
        /// <returns></returns>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>()
            {
                new Tuple<string, DbParameter>(
                    Alias + ".CategoryId = @targetId",
                    GetDbParameter("@targetId", SqlDbType.Int, key))
            };
        }

        /// <summary>
        /// Returns the maximum Id from the database.
        /// </summary>
        /// <returns></returns>
        public override int GetMaxId()
        {
            return GetMaxId("CategoryId");
        }

        /// <summary>
        /// Returns the next available id based off of the local database.
        /// </summary>
        /// <returns></returns>
        public override int GetNextAvailableLocalId()
        {
            // Rule ids are category ids, so this getter does not allocate new ones.
            throw new NotSupportedException();
        }

        #endregion

        #region extraction

        /// <summary>
        /// Used when the caller has already read the id; the name and serialized rule are passed
        /// through unparsed.
        /// </summary>
        public WcfIssueRule ExtractFromDataReader(DbDataReader dr, int id)
        {
            //build and populate our return object
            return new WcfIssueRule(id, ReadString(dr, "Name"), ReadString(dr, "RuleSerialized"));
        }

        /// <summary>
        /// Builds an issue rule object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public override WcfIssueRule ExtractFromDataReader(DbDataReader dr)
        {
            //continue reading the Id of the extracted issue rule
            var id = ReadNullableInt(dr, "CategoryId");
            // A null id means the left join found no rule.
            if (id == null) { return null; }
            return ExtractFromDataReader(dr, id.Value);
        }

        #endregion
    }
}
