/*
 * Presents one issue behavior as a localized "issuebehaviors" resource built from a custom text
 * item, whose own Id becomes the resource id. The definition lists passed to the documentation
 * come from the enum model base.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiIssueBehavior : AbstractApiEnumModel<IssueBehavior>
    {
        public const string typeName = "issuebehaviors";

        public ApiIssueBehavior(WcfCustomText item) : base(item)
        {
            Type = typeName;
            Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation("The issue behaviors controller provides a localized list of the ways a tool can be issued, such as a single tool, a consumable or a kit.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
