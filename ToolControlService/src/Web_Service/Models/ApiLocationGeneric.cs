/*
 * Wraps a location generic record as an API resource. Its attribute list is built once, when the
 * type is initialized: two fixed attributes come first, followed by one boolean per flag that
 * LocationGenericTypesHelper reports. Each of those booleans tells whether the record's Types
 * value contains its flag. The constructor hands the static attribute list and the empty
 * relationship list to the base class. The overrides return those same lists, so serialization and
 * GetDocumentation always work from identical definitions.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiLocationGeneric : Web_Service.Models.AbstractApiModel<ToolControlSystem.Wcf.WcfLocationGeneric>
    {
        /// <summary>
        /// Resource type string that the constructor assigns to Type for every instance.
        /// </summary>
        public const string typeName = "locationgenerics";

        public ApiLocationGeneric(ToolControlSystem.Wcf.WcfLocationGeneric loc) :
            base(loc, ApiLocationGeneric.AttributeDefinitions, ApiLocationGeneric.RelationshipDefinitions)
        {
            this.Type = ApiLocationGeneric.typeName;
            // Id is the text form of the record's Id, so a record with Id 42 is exposed as "42".
            this.Id = loc.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        /// <summary>
        /// Adds one read-only boolean attribute for each flag that IterateAllFlags passes to the
        /// callback. The name is the flag's name lowercased plus "supported", so a flag named
        /// Template would produce "templatesupported". Each getter lambda captures its own flag, so
        /// it returns true only when item.Types has that flag set.
        /// </summary>
        static List<DynamicPropertyDefinition> GetSupportedTypeProperties()
        {
            var properties = new List<DynamicPropertyDefinition>();
            LocationGenericTypesHelper.IterateAllFlags((type) =>
            {
                properties.Add(new DynamicPropertyDefinition
                {
                    Name = type.ToString().ToLowerInvariant() + "supported",
                    ValueGetter = (item) => item.Types.HasFlag(type),
                    ValueSetter = null,
                    ClassType = "boolean",
                    Optional = false,
                    Description = "TRUE if this location generic is supported by this type"
                });
            });
            return properties;
        }

        /// <summary>
        /// Shared by all instances and built once. Concat appends the flag-based attributes after
        /// deactivated and name, which keeps that order. Every entry has a null ValueSetter.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
            {
                new DynamicPropertyDefinition()
                {
                    Name = "deactivated",
                    ValueGetter = (item) => item.Deactivated,
                    ValueSetter = null,
                    ClassType = "boolean",
                    Optional = false,
                    Description = "TRUE if the generic location has been removed from use; it is retained for eventlog historical purposes"
                },
                new DynamicPropertyDefinition()
                {
                    Name = "name",
                    ValueGetter = (item) => item.Name,
                    ValueSetter = null,
                    ClassType = "string",
                    Optional = false,
                    Description = "customer-defined name"
                }
            }
            .Concat(GetSupportedTypeProperties()).ToList();

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Empty list: location generics expose no relationships.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
        };

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiLocationGeneric class defines a generic location.  This could be part of a location template or child tool location in a kit.",
                AttributeDefinitions, RelationshipDefinitions
                );
        }
    }
}
