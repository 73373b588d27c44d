/*
 * Wraps every issued entry of one tool in a single "issuedtools" resource. Its one attribute
 * converts each WcfIssuedTool into an ApiIssuedToolInstance, and it has no relationships. The id
 * comes from the toolId argument rather than from the entries, so a tool with no entries still
 * gets its id.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The issued entries of one tool; its id is the tool's id.
    /// </summary>
    public class ApiIssuedTool : AbstractApiModel<List<WcfIssuedTool>>
    {
        public const string typeName = "issuedtools";

        public ApiIssuedTool(List<WcfIssuedTool> items, int toolId) : base(items, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = toolId.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // Select keeps the list order and builds one instance model per entry, and an
                // empty list gives an empty list. No setter is given for this attribute.
                Name = "instances", ValueGetter = items => items.Select(i => new ApiIssuedToolInstance(i)).ToList(),
                ClassType = ApiIssuedToolInstance.typeName, Optional = false, Description = "issued entries of the tool; empty when it is not issued"
            },
        };

        /// <summary>
        /// This list is empty, so the resource carries no relationships.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiIssuedTool class lists who a tool instance is issued to.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
