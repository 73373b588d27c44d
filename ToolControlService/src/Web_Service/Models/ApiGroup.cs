/*
 * Exposes a group update object as a "groups" API resource. The constructor hands the item and two
 * static definition lists to the base model. Each definition reads a field through ValueGetter
 * and, where one is given, writes it through ValueSetter. Writes go into the update object, which
 * CreateNewUpdateObject builds with an empty nested group. The resource id is the group's numeric
 * id as a string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// A group of employees with its home location.
    /// </summary>
    public class ApiGroup : AbstractApiModel<WcfGroupUpdate>
    {
        public const string typeName = "groups";

        /// <summary>
        /// Type and Id are set after the base constructor has run. Id is read from the nested
        /// Group, so item.Group has to be present when this constructor is called.
        /// </summary>
        public ApiGroup(WcfGroupUpdate item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = item.Group.Id.ToString();
        }

        [JsonConstructor]
        private ApiGroup() { }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        protected override void CreateNewUpdateObject()
        {
            // The nested group is created here because both attribute setters and the home
            // location setter write through x.item.Group.
            UpdateObject = new WcfGroupUpdate { Group = new WcfGroup { Id = -1 } };
        }

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "name", ValueGetter = item => item.Group.Name,
                ValueSetter = x => x.item.Group.Name = (string)x.value,
                ClassType = "string", Optional = false, Description = "customer-defined name"
            },
            new DynamicPropertyDefinition
            {
                Name = "deactivated", ValueGetter = item => item.Group.Deactivated,
                ValueSetter = x => x.item.Group.Deactivated = (bool)x.value,
                ClassType = "boolean", Optional = false, Description = "TRUE if the group has been removed from use; it is retained for historical references"
            },
        };

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // The setter reads the id from x.value.data.id, which is the data member of a
                // relationship object, and casts it to int. The employees relationship below has
                // no setter and sets IncludeSupported to false.
                Name = "homelocation", ValueGetter = item => item.Group.HomeLocationId,
                ValueSetter = x => x.item.Group.HomeLocationId = (int)x.value.data.id,
                TypeName = "locations", ClassType = "locations", Optional = false, Description = "home/administrative location of the group"
            },
            new DynamicPropertyDefinition
            {
                Name = "employees", ValueGetter = item => item.Employees,
                TypeName = "employees", ClassType = "employees", Optional = true, IncludeSupported = false, Description = "members of the group"
            },
        };

        public static string GetDocumentation()
        {
            // The help text is built from the summary sentence and both definition lists.
            return FormatDocumentation("The ApiGroup class defines a group of employees that share permission profiles.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
