/*
 * Gathers the maintenance records of one tool into a "toolmaintenancesfortool" resource. It has
 * the same single attribute as the per-master-maintenance list and no relationships. The id is the
 * toolId argument, so it is set even when the list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Lists all maintenances of one tool instance; its id is the tool's id.
    /// </summary>
    public class ApiToolMaintenancesForTool : AbstractApiModel<List<WcfToolMaintenance>>
    {
        public const string typeName = "toolmaintenancesfortool";

        public ApiToolMaintenancesForTool(List<WcfToolMaintenance> items, int toolId) : base(items, AttributeDefinitions, RelationshipDefinitions)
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
                // Each WcfToolMaintenance becomes an ApiToolMaintenanceInstance whose id is
                // "toolId-masterMaintenanceId". Entries therefore stay distinct even though they
                // share the tool, and their order follows the input list.
                Name = "instances", ValueGetter = items => items.Select(m => new ApiToolMaintenanceInstance(m)).ToList(),
                ClassType = ApiToolMaintenanceInstance.typeName, Optional = false, Description = "maintenance state of each tool instance and master maintenance"
            },
        };

        /// <summary>
        /// This list is empty, so the tool is identified by the resource id alone.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiToolMaintenancesForTool class lists all maintenances of one tool instance.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
