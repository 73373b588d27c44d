/*
 * Presents one Permissions enum entry, supplied as a custom text record, as an API resource of
 * type "permissions". Its Id is the record's Id, so a record with Id 5 becomes "5". The attribute
 * and relationship definitions are inherited from AbstractApiEnumModel, and GetDocumentation
 * reuses them.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Enum-backed model for permissions; its values come from the Permissions enum.
    /// </summary>
    public class ApiPermission : AbstractApiEnumModel<Permissions>
    {
        public const string typeName = "permissions";

        public ApiPermission(WcfCustomText item) : base(item)
        {
            this.Type = ApiPermission.typeName;
            this.Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The permissions controller provides a localized/translated list of all available permissions in the system.  Each Permission controls a specific activity that, when granted using a profile, an Employee can perform.",
                AttributeDefinitions, RelationshipDefinitions
                );
        }
    }
}
