using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Read-only model of one value of TEnum, given as custom text whose Id is the value and whose
    /// language texts are the enum's localized names.
    /// </summary>
    public abstract class AbstractApiEnumModel<TEnum> : AbstractApiModel<WcfCustomText> where TEnum : struct, Enum
    {
        protected AbstractApiEnumModel(WcfCustomText item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
        }

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions =
            ApiCustomText.CreateAttributeDefinitions<WcfCustomText>(item => item, false);

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// One custom text per distinct value of TEnum, in value order.
        /// </summary>
        public static List<WcfCustomText> GetCustomTexts()
        {
            return Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Distinct().Select(value =>
            {
                var text = new WcfCustomText { Id = Convert.ToInt32(value), Localized = true };
                foreach (Languages language in Enum.GetValues(typeof(Languages)))
                {
                    var culture = language.ToCultureString();
                    typeof(WcfCustomText).GetProperty(culture)?.SetValue(text,
                        EnumStrings.ResourceManager.GetString($"{typeof(TEnum).Name}_{value}", new CultureInfo(culture)) ?? value.ToString());
                }
                return text;
            }).ToList();
        }
    }
}
