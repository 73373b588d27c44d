/*
 * Reads relations between an owner and a customization, with the owner column name supplied by the
 * subclass. Each relation is keyed by owner id and customization type. The constructor fixes the
 * three column names. PrimaryKey, the key filters and FilterByOwnerId all address rows through
 * that owner column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public abstract class AbstractWcfCustomizationRelationGetter : AbstractGetter<WcfCustomizationRelation, (int ownerId, CustomizationTypes)>
    {
        public AbstractWcfCustomizationRelationGetter(DbConnection dbConnection, string ownerIdColumnName, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
            mOwnerIdColumnName = ownerIdColumnName;
            ColumnNames = new List<string>
            {
                mOwnerIdColumnName,
                "CustomizationType",
                "CustomizationId"
            };
        }

        /// <summary>
        /// Column name of the owner id, used in selects, filters and reads.
        /// </summary>
        private readonly string mOwnerIdColumnName;

        protected override List<string> ColumnNames { get; }

        /// <summary>
        /// For alias "x" and owner column "ToolId" this gives "x_ToolId, x_CustomizationType".
        /// </summary>
        internal override string PrimaryKey => $"{Alias}_{mOwnerIdColumnName}, {Alias}_CustomizationType";
        /// <summary>
        /// One condition per key part; the enum type is passed as its int value.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters((int ownerId, CustomizationTypes) key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>($"{Alias}.{mOwnerIdColumnName} = @ownerId", DalFactory.GetDbParameter("@ownerId", SqlDbType.Int, key.Item1)),
                new Tuple<string, DbParameter>($"{Alias}.CustomizationType = @type", DalFactory.GetDbParameter("@type", SqlDbType.Int, (int)key.Item2))
            };
        }

        /// <summary>
        /// Returns every customization relation of one owner, whatever its type.
        /// </summary>
        public List<WcfCustomizationRelation> FilterByOwnerId(int ownerId)
        {
            var filter = $"{Alias}.{mOwnerIdColumnName} = @ownerId";
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@ownerId", SqlDbType.Int, ownerId) };
            return Get(GetDbQuery(filter, null), parameters);
        }

        public override WcfCustomizationRelation ExtractFromDataReader(DbDataReader dr)
        {
            // A null owner id is read as no relation on this row, so null is returned instead of
            // an object.
            var ownerId = ReadNullableInt(dr, mOwnerIdColumnName);
            if (ownerId == null)
                return null;

            // The stored int is cast to the enum without a range check.
            var customizationType = (CustomizationTypes)ReadInt(dr, "CustomizationType");
            return new WcfCustomizationRelation(ownerId.Value, ReadInt(dr, "CustomizationId"), customizationType);
        }
    }
}
