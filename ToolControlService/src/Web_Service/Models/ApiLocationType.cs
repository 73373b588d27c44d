/*
 * Presents one LocationTypes enum entry, supplied as a custom text record, as an API resource of
 * type "locationtypes" whose Id is the record's Id. The attribute and relationship definitions
 * come from AbstractApiEnumModel, and GetDocumentation reuses them.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiLocationType : AbstractApiEnumModel<LocationTypes>
    {
        public const string typeName = "locationtypes";

        public ApiLocationType(WcfCustomText item) : base(item)
        {
            this.Type = ApiLocationType.typeName;
            this.Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The location types controller provides a localized list of all different types of locations in the system, such as organizational or optical toolbox.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
