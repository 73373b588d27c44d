using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Used to retrieve a readonly list of LocalFileServers.
    /// </summary>
    public class WcfLocalFileServerGetter : AbstractGetter<WcfLocalFileServer>
    {
        /// <summary>
        /// Gets the table name for the database connection.
        /// </summary>
        public override string Table { get; } = "LocalFileServers";

        /// <summary>
        /// Gets the local alias that is used for this getter's query.
        /// </summary>
        protected override string LocalAlias { get; } = "lfs";

        /// <summary>
        /// The column names that will be selected.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>() { "ID", "ServerPath", "Notes" };

        /// <summary>
        /// Initializes the WcfLocalFileServerGetter object setting the database connection and inherited alias.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="inheritedAlias"></param>
        public WcfLocalFileServerGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        #region extraction

        /// <summary>
        /// Builds a local file server object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public override WcfLocalFileServer ExtractFromDataReader(DbDataReader dr)
        {
            // A null id means the left join found no server, so no object is built.
            var id = ReadNullableInt(dr, "Id");
            if (id == null) { return null; }

            return new WcfLocalFileServer()
            {
                Id = id.Value,
                Notes = ReadString(dr, "Notes"),
                ServerPath = ReadString(dr, "ServerPath"),
                Delete = false
            };
        }

        #endregion
    }
}
