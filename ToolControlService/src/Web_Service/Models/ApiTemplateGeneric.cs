/*
 * Exposes one link between a location template and a generic location as a "templategenerics"
 * resource. The id is the generic location's id, which the single relationship also returns. The
 * one attribute reports whether a work order is asked for at that generic location. No definition
 * has a setter, so this resource only reads from the junction.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// One generic location included in a location template.
    /// </summary>
    public class ApiTemplateGeneric : AbstractApiModel<WcfTemplateGenericJunction>
    {
        public const string typeName = "templategenerics";

        public ApiTemplateGeneric(WcfTemplateGenericJunction item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The id is GenericId alone and no template id goes into it. Two junctions of
            // different templates that include the same generic location therefore get the same
            // id.
            Id = item.GenericId.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "workorderenabled", ValueGetter = item => item.WorkOrderEnabled, ClassType = "boolean", Optional = false, Description = "TRUE if a work order is asked for at this generic location" },
        };

        /// <summary>
        /// TypeName and ClassType reuse ApiLocationGeneric.typeName, so the relationship follows
        /// that model's type string if it changes.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "locationgeneric", ValueGetter = item => item.GenericId, TypeName = ApiLocationGeneric.typeName, ClassType = ApiLocationGeneric.typeName, Optional = false, Description = "generic location included in the template" },
        };

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiTemplateGeneric class is one generic location of a location template.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
