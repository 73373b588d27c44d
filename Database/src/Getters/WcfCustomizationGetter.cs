/*
 * Reads Customizations rows into WcfCustomization objects and filters them by owner or by the
 * default-customization tables for a location or an employee. Those two filters create the
 * matching relation getter under this getter's Alias. They inner-join its table on
 * CustomizationID, so only customizations linked to the given location or employee come back. The
 * overload that takes an id is also used by the update getter after it has read the id itself.
 */
using ToolControlSystem.Wcf;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using ToolControlSystem.Enums;

namespace Database.Getters
{
    public class WcfCustomizationGetter : AbstractGetter<WcfCustomization>
    {
        public override string Table { get; } = "Customizations";
        protected override string LocalAlias { get; } = "c";
        protected override List<string> ColumnNames { get; } = new List<string>() { "ID", "CustomizationType", "Name", "OwnerId", "SerializedData" };

        public WcfCustomizationGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }
        /// <summary>
        /// With includeShared, rows with no owner are added to the owner's own.
        /// </summary>
        public List<WcfCustomization> FilterByOwnerId(int ownerId, bool includeShared)
        {
            // Example: ownerId 5 with includeShared true matches rows owned by 5 and rows whose
            // OwnerId is NULL; with false it matches only rows owned by 5.
            var ownerIdWhere = includeShared ? $"({Alias}.OwnerID = @ownerId OR {Alias}.OwnerId IS NULL)" : $"{Alias}.OwnerID = @ownerId";
            List<DbParameter> dbParameters = new List<DbParameter>()
            {
                DalFactory.GetDbParameter("@ownerId", SqlDbType.Int, ownerId)
            };
            return Get(GetDbQuery(ownerIdWhere), dbParameters);
        }

        public List<WcfCustomization> FilterByDefaultForLocationId(int locationId)
        {
            // Built with this getter's Alias so its join attaches to the Customizations alias used
            // here.
            WcfCustomizationRelation_Location_Getter locationCustomizationGetter = new WcfCustomizationRelation_Location_Getter(mDbConnection, Alias);
            string where = $"{locationCustomizationGetter.Alias}.LocationID = @locationId";
            // The inner join keeps only customizations that have a default row for some location;
            // the where clause narrows that to the requested one.
            string joins = $"{locationCustomizationGetter.InnerJoin}.CustomizationID = {Alias}.Id";

            List<DbParameter> dbParameters = new List<DbParameter>()
            {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId)
            };
            return Get(GetDbQuery(where, joins), dbParameters);
        }

        public List<WcfCustomization> FilterByDefaultForEmployeeId(int employeeId)
        {
            // The employee relation getter works the same way as the location filter above,
            // joining on CustomizationID.
            WcfCustomizationRelation_Employee_Getter locationCustomizationGetter = new WcfCustomizationRelation_Employee_Getter(mDbConnection, Alias);
            string where = $"{locationCustomizationGetter.Alias}.EmployeeID = @employeeId";
            string joins = $"{locationCustomizationGetter.InnerJoin}.CustomizationID = {Alias}.Id";

            List<DbParameter> dbParameters = new List<DbParameter>()
            {
                DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId)
            };
            return Get(GetDbQuery(where, joins), dbParameters);
        }

        /// <summary>
        /// Argument order here must match the WcfCustomization constructor: id, name, type, owner
        /// and serialized data.
        /// </summary>
        public WcfCustomization ExtractFromDataReader(DbDataReader dr, int id)
        {
            return new WcfCustomization(id,
                ReadString(dr, "Name"),
                (CustomizationTypes)ReadInt(dr, "CustomizationType"),
                ReadNullableInt(dr, "OwnerId"),
                ReadString(dr, "SerializedData"));
        }

        public override WcfCustomization ExtractFromDataReader(DbDataReader dr)
        {
            // No id means no customization in this row, so null is returned instead of an item.
            int? id = ExtractIdFromDataReader(dr);
            if (id == null)
                return null;

            return ExtractFromDataReader(dr, id.Value);
        }
    }
}
