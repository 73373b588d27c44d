/*
 * Exposes a WcfCustomText record as an API model: one text value per language plus a localized
 * flag, with the language attributes built from the Languages enum rather than listed by hand. The
 * static AttributeDefinitions and RelationshipDefinitions lists are created once when the type
 * initializes and are handed to the base constructor with every instance, so all instances share
 * them. CreateAttributeDefinitions and CreateRelationshipDefinitions are generic over the owning
 * item type and take a getter that finds the WcfCustomText inside that item; here that getter is
 * the identity. The relationship list is always empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using WcfCustomText = ToolControlSystem.Wcf.WcfCustomText;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// "CustomText" models are used for reading and updating the "custom_text" columns in the
    /// database. These are separated into a distinct model because there are so many of them as well
    /// as special permissions that are assigned.
    /// </summary>
    public class ApiCustomText : AbstractApiModel<WcfCustomText>
    {
        #region -------------------------- defining the api data model ----------------------
        public const string typeName = "customtext";

        /// <summary>
        /// Type and Id are set after the base constructor runs; Id is the record's numeric Id as
        /// text, so an Id of 7 becomes "7".
        /// </summary>
        public ApiCustomText(WcfCustomText localizedString)
            : base(localizedString, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = localizedString.Id.ToString();
        }

        /// <summary>
        /// Parameterless constructor that Newtonsoft uses when deserializing incoming JSON into
        /// this model.
        /// </summary>
        [JsonConstructor]
        protected ApiCustomText() { }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        /// <summary>
        /// The result holds one attribute per Languages value in enum order, then "localized" last;
        /// passing false for includeLocalizedAttribute leaves only the language attributes. Every
        /// getter and setter goes through customTextGetter, so for a wrapper type T the lambdas
        /// read and write the WcfCustomText reached from the item rather than the item itself.
        /// </summary>
        public static List<AbstractApiModel<T>.DynamicPropertyDefinition> CreateAttributeDefinitions<T>(
            Func<T, WcfCustomText> customTextGetter,
            bool includeLocalizedAttribute = true)
        {
            var result = GetLanguageAttributeDefinitions(customTextGetter);

            if (includeLocalizedAttribute)
            {
                // The setter assigns a dynamic value, so its conversion to the Localized property
                // type is checked only at run time.
                result.Add(
                    new AbstractApiModel<T>.DynamicPropertyDefinition
                    {
                        Name = "localized",
                        ValueGetter = (item) => customTextGetter(item).Localized,
                        ValueSetter = (((T item, dynamic value) x)
                            => customTextGetter(x.item).Localized = x.value),
                        ClassType = "boolean", Optional = false,
                        Description =
                            @"TRUE if unique values have been created for the language attributes; FALSE if only a single value is applied to all language attributes."
                    }
                );
            }


            return result;
        }

        /// <summary>
        /// Use reflections to compute language-specific attribute definitions
        /// </summary>
        private static List<AbstractApiModel<T>.DynamicPropertyDefinition> GetLanguageAttributeDefinitions<T>(
            Func<T, WcfCustomText> customTextGetter)
        {
            var result = new List<AbstractApiModel<T>.DynamicPropertyDefinition>();
            // Enum.GetValues yields boxed values, hence the cast back to Languages before each one
            // is turned into its culture string.
            foreach (var value in Enum.GetValues(typeof(Languages)))
            {
                // Declared inside the loop so each pair of lambdas captures its own culture
                // string. Each name must match a public property on WcfCustomText, because
                // GetProperty looks it up by that name on every get and set.
                var cultureString = ((Languages)value).ToCultureString();
                result.Add(
                    new AbstractApiModel<T>.DynamicPropertyDefinition
                    {
                        Name = cultureString,
                        ValueGetter = (item) => typeof(WcfCustomText).GetProperty(cultureString)
                            .GetValue(customTextGetter(item)),
                        ValueSetter = (((T item, dynamic value) x) =>
                            typeof(WcfCustomText).GetProperty(cultureString).SetValue(customTextGetter(x.item), x.value)),
                        ClassType = "string", Optional = false,
                        Description = $"text translated for the {cultureString} language."
                    });
            }

            return result;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        public static List<AbstractApiModel<T>.DynamicPropertyDefinition> CreateRelationshipDefinitions<T>(
            Func<T, WcfCustomText> customTextGetter)
        {
            // A new empty list is returned on each call, so custom text carries no relationships.
            var result = new List<AbstractApiModel<T>.DynamicPropertyDefinition>();
            return result;
        }

        /// <summary>
        /// Supplies the fresh WcfCustomText that incoming attribute setters write into.
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            UpdateObject = new WcfCustomText();
        }

        protected override ConditionLocations AttributeErrorCondition =>
            ConditionLocations.ApiCustomTextAttributes;

        protected override ConditionLocations RelationshipErrorCondition =>
            ConditionLocations.ApiCustomTextRelationships;

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The custom text controller provides access to user customized strings used by other controllers. For example, the Status Types controller uses relationships to Custom Text for its user customized name and abbreviated name values.",
                AttributeDefinitions, RelationshipDefinitions);
        }

        #endregion

        #region -------------------------- attributes -------------------------

        /// <summary>
        /// Built once when the type initializes, with the identity getter because this model's item
        /// is itself the WcfCustomText.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions =
            CreateAttributeDefinitions<WcfCustomText>((item) => item);

        #endregion

        #region -------------------------- relationships ----------------------

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions =
            CreateRelationshipDefinitions<WcfCustomText>((item) => item);

        #endregion
    }
}
