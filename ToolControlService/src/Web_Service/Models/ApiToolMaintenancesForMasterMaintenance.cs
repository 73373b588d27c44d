/*
 * Gathers the tool maintenance records for one master maintenance into a single
 * "toolmaintenancesformastermaintenance" resource. Its only attribute turns each
 * WcfToolMaintenance into an ApiToolMaintenanceInstance, which carries its own tool-and-master id.
 * The resource has no relationships. The resource id is the masterMaintenanceId argument and does
 * not depend on what the list contains.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Lists the maintenances of every tool instance under one master maintenance; its id is the master maintenance's id.
    /// </summary>
    public class ApiToolMaintenancesForMasterMaintenance : AbstractApiModel<List<WcfToolMaintenance>>
    {
        public const string typeName = "toolmaintenancesformastermaintenance";

        public ApiToolMaintenancesForMasterMaintenance(List<WcfToolMaintenance> items, int masterMaintenanceId) : base(items, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = masterMaintenanceId.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // One instance model is built per record, in list order, each time the getter
                // runs, and an empty list yields an empty list. No setter is given, so the list
                // cannot be written through this definition.
                Name = "instances", ValueGetter = items => items.Select(m => new ApiToolMaintenanceInstance(m)).ToList(),
                ClassType = ApiToolMaintenanceInstance.typeName, Optional = false, Description = "maintenance state of each tool instance and master maintenance"
            },
        };

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiToolMaintenancesForMasterMaintenance class lists the maintenances of every tool instance under one master maintenance.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
