/*
 * Presents one LogActions enum entry, supplied as a custom text record, as an API resource of type
 * "logactions" whose Id is the record's Id. The attribute and relationship definitions come from
 * AbstractApiEnumModel, and GetDocumentation reuses them.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiLogAction : AbstractApiEnumModel<LogActions>
    {
        public const string typeName = "logactions";

        public ApiLogAction(WcfCustomText item) : base(item)
        {
            this.Type = ApiLogAction.typeName;
            this.Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The log actions controller provides a localized list of all different types of log events that can occur in the system, such as tool issued, device online, or employee updated.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
