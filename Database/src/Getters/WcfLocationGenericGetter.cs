using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads sub-locations. Types is cast to LocationGenericTypes as stored.
    /// </summary>
    public class WcfLocationGenericGetter : AbstractGetter<WcfLocationGeneric>
    {
        /// <summary>
        /// The column names that will be selected.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>() { "ID", "Name", "Types" };

        /// <summary>
        /// Constructs a WcfLocationGenericGetter object by initializing the parameters to use with derived functions.
        /// </summary>
        public WcfLocationGenericGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        #region query builder

        /// <summary>
        /// Gets the Table name within the Database.
        /// </summary>
        public override string Table { get { return "LocationGenerics"; } }

        /// <summary>
        /// Gets the local alias used in the query.
        /// </summary>
        protected override string LocalAlias { get { return "lg"; } }

        #endregion

        #region extraction

        /// <summary>
        /// Builds a generic location object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr">The DbDataReader that is being used.</param>
        /// <returns></returns>
        public override WcfLocationGeneric ExtractFromDataReader(DbDataReader dr)
        {
            //read the Id of the extracted generic location
            var id = ReadNullableInt(dr, "ID");
            // A null ID means the left join found no sub-location.
            if (id == null) { return null; }

            return new WcfLocationGeneric(id.Value, ReadString(dr, "Name"), (LocationGenericTypes)ReadInt(dr, "Types"));
        }

        #endregion
    }
}
