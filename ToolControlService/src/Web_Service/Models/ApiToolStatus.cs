/*
 * Shapes every status on one tool into a single "toolstatuses" resource. The constructor hands the
 * status list and the static attribute and relationship definitions to AbstractApiModel, and the
 * two overrides return those same static lists. The "instances" attribute converts each
 * WcfToolStatus into an ApiToolStatusInstance when its value getter runs. GetDocumentation builds
 * its text from the same definitions, so the documentation lists the same attributes the model
 * exposes.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The statuses currently applied to one tool; its id is the tool's id.
    /// </summary>
    public class ApiToolStatus : AbstractApiModel<List<WcfToolStatus>>
    {
        public const string typeName = "toolstatuses";

        /// <summary>
        /// The tool id is stored as a string in Id; for example, tool 7 gives Id "7".
        /// </summary>
        public ApiToolStatus(List<WcfToolStatus> items, int toolId) : base(items, AttributeDefinitions, RelationshipDefinitions)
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
                // Two statuses on a tool produce two entries; an empty list produces an empty
                // instances list.
                Name = "instances", ValueGetter = items => items.Select(s => new ApiToolStatusInstance(s)).ToList(),
                ClassType = ApiToolStatusInstance.typeName, Optional = false, Description = "statuses applied to the tool"
            },
        };

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiToolStatus class lists the statuses, such as broken or missing, applied to a tool instance.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
