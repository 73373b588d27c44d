/*
 * Binds the shared customization-relation getter to EmployeeDefaultCustomizations with alias edc
 * and gives the base EmployeeId. As a result, each relation row links a customization to an
 * employee.
 */
using ToolControlSystem.Wcf;
using System.Data.Common;

namespace Database.Getters
{
    public class WcfCustomizationRelation_Employee_Getter : AbstractWcfCustomizationRelationGetter
    {
        public override string Table { get; } = "EmployeeDefaultCustomizations";
        protected override string LocalAlias { get; } = "edc";

        public WcfCustomizationRelation_Employee_Getter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, "EmployeeId", inheritedAlias, leftJoinToParent)
        {
        }
    }
}
