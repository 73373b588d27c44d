/*
 * Binds the shared customization-relation getter to LocationDefaultCustomizations with alias ldc
 * and gives the base LocationId. As a result, each relation row links a customization to a
 * location.
 */
using ToolControlSystem.Wcf;
using System.Data.Common;

namespace Database.Getters
{
    public class WcfCustomizationRelation_Location_Getter : AbstractWcfCustomizationRelationGetter
    {
        public override string Table { get; } = "LocationDefaultCustomizations";
        protected override string LocalAlias { get; } = "ldc";

        public WcfCustomizationRelation_Location_Getter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, "LocationId", inheritedAlias, leftJoinToParent)
        {
        }
    }
}
