/*
 * Presents a LocationWithRelationshipInfo, which is a location together with its parent, child and
 * profile links, as an API model with five attributes and seven relationships. Attributes read and
 * write fields of the wrapped Location. Relationships expose the ids of related resources, and
 * only locationtype and parent define setters, each reading the id from value.data.id. Both
 * definition lists are static, built once and passed to the base constructor with every instance,
 * while CreateNewUpdateObject supplies the empty object that setters fill when an update arrives.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Database.DataObjects;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The "locations" REST API path retrieves and updates locations in the tool control system,
    /// together with their parent, children, type and profile relationships.
    /// </summary>
    public class ApiLocation : AbstractApiModel<LocationWithRelationshipInfo>
    {
        #region ------------------------ defining the api data model -----------------------------------

        /// <summary>
        /// The resource type string; parent and children reuse it as their TypeName, so they point
        /// back at locations.
        /// </summary>
        public const string typeName = "locations";

        /// <summary>
        /// Id comes from the wrapped location's numeric Id, not from the wrapper, so location 42 is
        /// published with Id "42".
        /// </summary>
        public ApiLocation(LocationWithRelationshipInfo locationInfo)
            : base(locationInfo, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = locationInfo.Location.Id.ToString();
        }

        /// <summary>
        /// Both overrides return the shared static lists, so a change to either list affects every
        /// ApiLocation.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        #endregion

        #region ------------------------ boilerplate code -----------------------------------

        /// <summary>
        /// Private parameterless constructor for Newtonsoft deserialization.
        /// </summary>
        [JsonConstructor]
        private ApiLocation() { }

        protected override void CreateNewUpdateObject()
        {
            // Builds the blank target that incoming setters write into: a WcfLocation of type
            // Setting with Id -1, and null passed for the other four constructor arguments.
            UpdateObject = new LocationWithRelationshipInfo(
                new WcfLocation(LocationTypes.Setting) { Id = -1 }, null, null, null, null);
        }

        /// <summary>
        /// Attribute and relationship errors use separate ConditionLocations values, which keeps
        /// the two kinds apart.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition =>
            ConditionLocations.ApiLocationAttributes;
        
        protected override ConditionLocations RelationshipErrorCondition =>
            ConditionLocations.ApiLocationRelationships;

        /// <summary>
        /// Combines the description text with both definition lists, so the generated documentation
        /// follows whatever the lists below contain.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(@"The ApiLocation class defines a location in the tool control system, such as an optical toolbox or an organizational location. Locations can have a parent and multiple children which creates a tree structure for organization. Locations are associated configurations, permission profiles, etc. that will flow down the tree to the location's children.",
                AttributeDefinitions,
                RelationshipDefinitions);
        }

        #endregion

        #region ------------------------ attributes -----------------------------------

        /// <summary>
        /// Static and built once when the type initializes; each attribute reads and writes one
        /// property of item.Location, so attribute updates leave the wrapper's other data
        /// untouched.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // Setters assign dynamic values straight to Location properties, so a JSON value
                // of the wrong type fails only at run time, when the assignment is bound.
                Name = "deactivated",
                ValueGetter = (item) => item.Location.Deactivated,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x) 
                    => x.item.Location.Deactivated = x.value),
                ClassType = "boolean", Optional = false,
                Description = @"when set TRUE all associations to the location have been/will be removed and the location will no longer appear as active; the location is retained for historical references"
            },
            new DynamicPropertyDefinition
            {
                Name = "customerid",
                ValueGetter = (item) => item.Location.CustomerId,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x)
                    => x.item.Location.CustomerId = x.value),
                ClassType = "string", Optional = true,
                Description = @"customer-defined unique ID"
            },
            new DynamicPropertyDefinition
            {
                Name = "name",
                ValueGetter = (item) => item.Location.Name,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x)
                    => x.item.Location.Name = x.value),
                ClassType = "string", Optional = false,
                Description = @"customer-defined display name"
            },
            new DynamicPropertyDefinition
            {
                Name = "notes",
                ValueGetter = (item) => item.Location.Notes,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x)
                    => x.item.Location.Notes = x.value),
                ClassType = "string", Optional = true,
                Description = @"customer-defined notes/additional information"
            },
            new DynamicPropertyDefinition
            {
                Name = "tag",
                ValueGetter = (item) => item.Location.Tag,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x)
                    => x.item.Location.Tag = x.value),
                ClassType = "string", Optional = false,
                Description = @"barcode, RFID tag, etc. that uniquely identifies this location"
            },
        };

        #endregion

        #region ------------------------ relationships -----------------------------------

        /// <summary>
        /// Relationships publish ids of the resource types named by TypeName. locationtype maps the
        /// enum to its integer in both directions, so a payload whose data.id is 3 sets
        /// LocationType to (LocationTypes)3. parent casts data.id to int and stores it in ParentId.
        /// device reuses the location's own Id when its type IsDevice, so a device location 42
        /// reports device 42, while any other location reports null.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // template, children and both profile lists define only getters, so updates do not
                // change them through these definitions.
                Name = "template", ValueGetter = (item) => item.Location.TemplateId,
                TypeName = "locationtemplates", ClassType = "locationtemplates",
                Optional = true,
                Description = @"template of sub-locations for this location"
            },
            new DynamicPropertyDefinition
            {
                Name = "locationtype",
                ValueGetter = (item) => (int) item.Location.LocationType,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x)
                    => x.item.Location.LocationType = (LocationTypes)x.value.data.id),
                TypeName = "locationtypes", ClassType = "locationtypes",
                Optional = false,
                Description = @"type of location; for instance an organizational location, a work location, or an optical toolbox."
            },
            new DynamicPropertyDefinition
            {
                Name = "parent", ValueGetter = (item) => item.ParentId,
                ValueSetter = (((LocationWithRelationshipInfo item, dynamic value) x)
                    => x.item.ParentId = (int)x.value.data.id),
                TypeName = typeName, ClassType = typeName,
                Optional = true,
                Description = @"parent location for this location"
            },
            new DynamicPropertyDefinition
            {
                Name = "children", ValueGetter = (item) => item.ChildIds,
                TypeName = typeName, ClassType = typeName,
                Optional = true,
                Description = @"child locations for this location"
            },
            new DynamicPropertyDefinition
            {
                Name = "device", 
                ValueGetter = (item) => item.Location.LocationType.IsDevice() ? 
                    (int?)item.Location.Id : null,
                TypeName = "devices", ClassType = "devices",
                Optional = true,
                Description = @"device associated with this location"
            },
            new DynamicPropertyDefinition
            {
                Name = "employeeprofiles", 
                ValueGetter = (item) => item.EmployeeProfiles,
                TypeName = "employees", ClassType = "employees",
                Optional = true,
                Description = @"employee profiles associated with this location"
            },
            new DynamicPropertyDefinition
            {
                Name = "groupprofiles",
                ValueGetter = (item) => item.GroupProfiles,
                TypeName = "groups", ClassType = "groups",
                Optional = true,
                Description = @"group profiles associated with this location"
            },
        };

        #endregion
    }
}
