/*
 * Exposes a unit of quantity as a "units" resource whose id is the unit's id. It has no
 * relationships, and no definition declared here has a setter. Its attributes are the decimals
 * flag followed by the shared custom text attributes taken from the unit's CustomText.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// A unit of quantity, named by its custom text.
    /// </summary>
    public class ApiUnit : AbstractApiModel<WcfUnit>
    {
        public const string typeName = "units";

        public ApiUnit(WcfUnit item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = item.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// The allowdecimals definition comes first, followed by the definitions that ApiCustomText
        /// builds for item.CustomText. ToList turns the concatenation into the List type the field
        /// needs, and it runs once when the static fields are initialized.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "allowdecimals", ValueGetter = item => item.AllowDecimals, ClassType = "boolean", Optional = false, Description = "TRUE if quantities in this unit may have decimals" },
        }.Concat(ApiCustomText.CreateAttributeDefinitions<WcfUnit>(item => item.CustomText)).ToList();

        /// <summary>
        /// This list is empty, so a unit carries no relationships.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        public static string GetDocumentation()
        {
            return FormatDocumentation("The units controller provides the units of quantity that tools are issued in.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
