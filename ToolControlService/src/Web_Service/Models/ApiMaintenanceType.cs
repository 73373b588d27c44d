/*
 * Exposes a maintenance type as a custom text resource. The ApiCustomText base is built from the
 * type's CustomText, then Type is set to "maintenancetypes" and Id to the maintenance type's own
 * Id rather than the custom text's. Documentation reuses ApiCustomText's definitions.
 */
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiMaintenanceType : ToolControlService.Web_Service.Models.ApiCustomText
    {
        public const string typeName = "maintenancetypes";

        public ApiMaintenanceType(ToolControlSystem.Wcf.WcfMaintenanceType mt) : base(mt.CustomText)
        {
            this.Type = ApiMaintenanceType.typeName;
            this.Id = mt.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The maintenance types controller provides access to the available user-defined tool maintenance types.",
                ApiCustomText.AttributeDefinitions, ApiCustomText.RelationshipDefinitions
                );
        }
    }
}
