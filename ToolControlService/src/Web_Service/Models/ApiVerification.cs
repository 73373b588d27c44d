/*
 * Exposes a verification as a "verification" resource whose id is the verification's id. It
 * reports name, description, the dual-user flag and options, followed by the custom text
 * attributes built from the verification's CustomText. It has no relationships, and no definition
 * declared here has a setter.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// A verification asked for when a tool is issued or returned.
    /// </summary>
    public class ApiVerification : AbstractApiModel<WcfVerification>
    {
        /// <summary>
        /// The type name the master tool's verify relationships use.
        /// </summary>
        public const string typeName = "verification";

        public ApiVerification(WcfVerification item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = item.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// Options is cast to int, so the value is reported as the enum's number whatever enum
        /// serialization settings apply. The Concat with the ApiCustomText definitions runs once,
        /// when the static field is initialized. ToList then fixes the order, with these four
        /// definitions first.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "name", ValueGetter = item => item.Name, ClassType = "string", Optional = false, Description = "customer-defined name" },
            new DynamicPropertyDefinition { Name = "description", ValueGetter = item => item.Description, ClassType = "string", Optional = true, Description = "customer-defined description" },
            new DynamicPropertyDefinition { Name = "dualuserverify", ValueGetter = item => item.DualUserVerify, ClassType = "boolean", Optional = false, Description = "TRUE if a second employee must confirm the verification" },
            new DynamicPropertyDefinition { Name = "options", ValueGetter = item => (int)item.Options, ClassType = "int", Optional = false, Description = "verification options" },
        }.Concat(ApiCustomText.CreateAttributeDefinitions<WcfVerification>(item => item.CustomText)).ToList();

        /// <summary>
        /// This list is empty, so a verification carries no relationships.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        public static string GetDocumentation()
        {
            // The help text is built from the summary sentence and both definition lists.
            return FormatDocumentation("The verifications controller provides the verifications that can be asked for when a tool is issued or returned.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
