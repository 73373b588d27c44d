/*
 * Exposes a template update record as an API resource with one required name attribute and one
 * relationship that lists the template's generics. Both definition lists are static and shared by
 * all instances. The constructor passes them to the base class, and the overrides and
 * GetDocumentation return the same lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiLocationTemplate : Web_Service.Models.AbstractApiModel<ToolControlSystem.Wcf.WcfTemplateUpdate>
    {
        public const string typeName = "locationtemplates";

        public ApiLocationTemplate(ToolControlSystem.Wcf.WcfTemplateUpdate item) :
            base(item, ApiLocationTemplate.AttributeDefinitions, ApiLocationTemplate.RelationshipDefinitions)
        {
            this.Type = ApiLocationTemplate.typeName;
            // Id comes from item.Id.ToString(), so a template with Id 7 becomes "7".
            this.Id = item.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                Name = "name",
                ValueGetter = (item) => item.Name,
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined name"
            }
        };

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// The instances relationship reads item.Generics and labels it with
        /// ApiTemplateGeneric.typeName as both TypeName and ClassType. Changing that constant
        /// therefore changes how these links are typed.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                Name = "instances",
                ValueGetter = (item) => item.Generics,
                TypeName = ApiTemplateGeneric.typeName,
                ClassType = ApiTemplateGeneric.typeName,
                Optional = false,
                Description = "locationgenerics that are included in this template"
            }
        };

        /// <summary>
        /// The documentation is built from the same two lists that drive serialization, so adding a
        /// definition updates both.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiLocationTemplate class defines a list of generic sub-locations that can be associated with multiple locations.  For instance, a template could be created for a specific model of aircraft and associated with all aircraft of that model that are monitored by the system.",
                AttributeDefinitions, RelationshipDefinitions
                );
        }
    }
}
