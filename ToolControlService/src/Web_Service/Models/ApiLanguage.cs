/*
 * Presents one supported language as a localized "languages" resource built from a custom text
 * item, whose Id becomes the resource id. The definition lists handed to the documentation come
 * from the enum model base.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiLanguage : AbstractApiEnumModel<Languages>
    {
        public const string typeName = "languages";

        public ApiLanguage(WcfCustomText item) : base(item)
        {
            Type = typeName;
            Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation("The languages controller provides a localized list of the languages the system supports.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
