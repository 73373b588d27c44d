/*
 * ApiTool wraps a ToolWithRelationshipInfo as an API model of type "tools". It hands its two
 * static definition lists to the AbstractApiModel base, which builds attributes and relationships
 * from them. The constructor then renames the "user01" and "user02" attribute keys to the titles
 * supplied by the caller. AssignAttributeSpecial maps keys matching those titles back onto the
 * tool's User01 and User02 fields. GetDocumentation formats the same two lists into descriptive
 * text.
 */
using System;
using System.Collections.Generic;
using Database.DataObjects;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlOperations;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The generic argument ties every ValueGetter and ValueSetter below to
    /// ToolWithRelationshipInfo, reaching the tool through its Tool property.
    /// </summary>
    public class ApiTool : AbstractApiModel<ToolWithRelationshipInfo>
    {
        /// <summary>
        /// The constructor assigns this to Type, so every ApiTool reports the resource type
        /// "tools".
        /// </summary>
        public const String typeName = "tools";

        /// <summary>
        /// These must match the Name of the user01 and user02 entries in AttributeDefinitions,
        /// because the constructor looks them up in AttributeDictionary by these strings.
        /// </summary>
        public const String user01Default = "user01";
        public const String user02Default = "user02";

        /// <summary>
        /// The two titles are kept out of JSON output; they are held only so AssignAttributeSpecial
        /// can recognise renamed keys.
        /// </summary>
        [JsonIgnore]
        public String UserDefinedFieldTitle01 { get; set; }

        [JsonIgnore]
        public String UserDefinedFieldTitle02 { get; set; }

        /// <summary>
        /// Shared by every instance. deactivated and colortag have no ValueSetter, unlike the other
        /// six. Each setter casts x.Item2 directly, so a boxed value of another runtime type fails;
        /// for quantity, a boxed int cannot be unboxed as decimal.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "deactivated",
                ValueGetter = item => item.Tool.Deactivated,
                ValueSetter = null,
                ClassType = "bool",
                Optional = false,
                Description = "TRUE if the tool instance has been/will be inactive and not available for issuing, returning, or editing; retained for historical data"
            },
            new DynamicPropertyDefinition
            {
                Name = "colortag",
                ValueGetter = item => item.Tool.ColorTag,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "color identifier for the tool used by the optical toolbox",
            },
            new DynamicPropertyDefinition
            {
                Name = "customerid",
                ValueGetter = item => item.Tool.CustomerID,
                ValueSetter = x => x.Item1.Tool.CustomerID = (string)x.Item2,
                ClassType = "string",
                Optional = true,
                Description = "customer-defined unique identifier",
            },
            new DynamicPropertyDefinition
            {
                Name = "serialnumber",
                ValueGetter = item => item.Tool.SerialNumber,
                ValueSetter = x => x.Item1.Tool.SerialNumber = (string)x.Item2,
                ClassType = "string",
                Optional = true,
                Description = "customer-defined, non-unique serial number",
            },
            new DynamicPropertyDefinition
            {
                Name = "quantity",
                ValueGetter = item => item.Tool.Quantity,
                ValueSetter = x => x.Item1.Tool.Quantity = (decimal)x.Item2,
                ClassType = "decimal",
                Optional = false,
                Description = "current quantity/amount controlled/monitored by the Tool Control System",
            },
            new DynamicPropertyDefinition
            {
                Name = "tag",
                ValueGetter = item => item.Tool.Tag,
                ValueSetter = x => x.Item1.Tool.Tag = (string)x.Item2,
                ClassType = "string",
                Optional = true,
                Description = "barcode, RFID tag, etc."
            },
            new DynamicPropertyDefinition
            {
                Name = "user01",
                ValueGetter = item => item.Tool.User01,
                ValueSetter = x => x.Item1.Tool.User01 = (string)x.Item2,
                ClassType = "string",
                Optional = true,
                Description = "value for the user definable user01 field; user-defined field title will be used as the name for this variable"
            },
            new DynamicPropertyDefinition
            {
                Name = "user02",
                ValueGetter = item => item.Tool.User02,
                ValueSetter = x => x.Item1.Tool.User02 = (string)x.Item2,
                ClassType = "string",
                Optional = true,
                Description = "value for the user definable user02 field; user-defined field title will be used as the name for this variable"
            }
        };

        /// <summary>
        /// Each ValueGetter yields an ID or related data rather than a full object. issuedtool,
        /// toolstatus and toolmaintenances reuse the tool's own ID when their flag is set, so a
        /// tool with ID 42 that is issued gives 42 and otherwise null. None of these entries has a
        /// ValueSetter, and pocket, parenttool and children set IncludeSupported to false.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            { // single relationship not in array
                // The first four relationships are non-optional; homelocation and devicelocation
                // both point at the "locations" type.
                Name = "mastertool",
                ValueGetter = item => item.Tool.MasterToolID,
                TypeName = "mastertools",
                ClassType = "mastertools",
                Optional = false,
                Description = "master tool that defines certain tool characteristics and behaviors"
            },
            new DynamicPropertyDefinition
            { // single relationship not in array
                Name = "defaulttool",
                ValueGetter = item => item.Tool.DefaultToolID,
                TypeName = "defaulttools",
                ClassType = "defaulttools",
                Optional = false,
                Description = "default tool object that defines certain original tool information"
            },
            new DynamicPropertyDefinition
            { // single relationship not in array
                Name = "homelocation",
                ValueGetter = item => item.Tool.HomeLocationID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "home/administrative location of the tool instance"
            },
            new DynamicPropertyDefinition
            { // single relationship not in array
                Name = "devicelocation",
                ValueGetter = item => item.Tool.DeviceLocationID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "location associated with the device that contains the tool instance"
            },
            new DynamicPropertyDefinition
            {
                Name = "pocket",
                IncludeSupported = false,
                ValueGetter = item => item.Tool.PocketID,
                TypeName = "pockets",
                ClassType = "pockets",
                Optional = true,
                Description = "pocket in a drawer of an optical toolbox that contains the tool instance"
            },
            new DynamicPropertyDefinition
            { // single relationship that is "parent": tool instances may optionally have a parent
                Name = "parenttool",
                IncludeSupported = false,
                ValueGetter = item => item.Parent,
                TypeName = "toolparentchild",
                ClassType = "toolparentchild",
                Optional = true,
                Description = "kit tool that contains this tool instance",
            },
            new DynamicPropertyDefinition
            { // single relationship to be "issued instance" with other optional data if relevant/present
                Name = "issuedtool",
                ValueGetter = item => item.IsIssued ? (int?)item.Tool.ID : null,
                TypeName = "issuedtools",
                ClassType = "issuedtools",
                Optional = true,
                Description = "issued tool information"
            },
            new DynamicPropertyDefinition
            {
                Name = "toolstatus",
                ValueGetter = item => item.HasStatus ? (int?)item.Tool.ID : null,
                TypeName = "toolstatuses",
                ClassType = "toolstatuses",
                Optional = true,
                Description = "tool statuses currently active for this tool instance"
            },
            new DynamicPropertyDefinition
            {
                Name = "toolmaintenances",
                ValueGetter = item => item.HasMaintenances ? (int?)item.Tool.ID : null,
                TypeName = "toolmaintenancesfortool",
                ClassType = "toolmaintenancesfortool",
                Optional = true,
                Description = "all tool maintenances associated with this tool instance"
            },
            new DynamicPropertyDefinition
            { // array of toolparentchild records representing the child tools (kit contents) that this tool (if it is a kit instance, an instance of kittools) contains
                Name = "children",
                IncludeSupported = false,
                ValueGetter = item => item.Children,
                TypeName = "toolparentchild",
                ClassType = "toolparentchild",
                Optional = true,
                Description = "child tools contained inside this kit tool instance; only used for kit issue behaviors"
            },
        };

        /// <summary>
        /// The base constructor fills AttributeDictionary from the definitions before this body
        /// runs, so the user01/user02 entries exist when the rename below looks them up.
        /// </summary>
        public ApiTool(ToolWithRelationshipInfo toolPlus, string user01Label, string user02Label)
          : base(toolPlus, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The numeric tool ID becomes the model's string Id, e.g. 42 becomes "42".
            Id   = toolPlus.Tool.ID.ToString();
            // Stored for AssignAttributeSpecial, which compares incoming attribute keys against
            // these titles.
            this.UserDefinedFieldTitle01 = user01Label;
            this.UserDefinedFieldTitle02 = user02Label;
            // Replace user01 / user02 with their user defined title in string case.
            if (user01Label != null && AttributeDictionary.TryGetValue(user01Default, out object user01value))
            {
                // With user01Label "Shelf", the value under "user01" moves to key "Shelf" and
                // "user01" is dropped, so clients see only the customer title.
                AttributeDictionary.Add(user01Label, user01value);
                AttributeDictionary.Remove(user01Default);
            }
            // A null label skips the rename, leaving the default "user02" key in place; the same
            // holds for user01 above.
            if (user02Label != null && AttributeDictionary.TryGetValue(user02Default, out object user02value))
            {
                AttributeDictionary.Add(user02Label, user02value);
                AttributeDictionary.Remove(user02Default);
            }
        }

        /// <summary>
        /// Used by Json.NET when deserialising; the user-defined titles stay null on such an
        /// instance unless set afterwards.
        /// </summary>
        [JsonConstructor]
        private ApiTool() { }

        /// <summary>
        /// Returns the same static list the public constructor passed to the base.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// Blank target for applying updates: a new WcfTool with ID -1, wrapped with three false
        /// flags and two null arguments.
        /// </summary>
        protected override void CreateNewUpdateObject() => UpdateObject = new ToolWithRelationshipInfo(new WcfTool(-1), false, false, false, null, null);

        /// <summary>
        /// Separate condition locations let errors be attributed to either an attribute or a
        /// relationship of a tool.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition => ConditionLocations.ApiToolAttribute;
        protected override ConditionLocations RelationshipErrorCondition => ConditionLocations.ApiToolRelationship;

        // Need to set a custom attribute for user01 or user02, dependant on the name stored in the dictionaryAttribute.
        // Need to use the same pattern as the AbstractApiModel to properly handle casting, etc.
        protected override bool AssignAttributeSpecial(dynamic attribute, ToolWithRelationshipInfo assignee)
        {
            // Writes go through this reference to the WcfTool held by assignee.
            WcfTool tool = assignee.Tool;
            // If both titles are equal, this check wins and the value goes only to User01. On a
            // deserialised instance with null titles, Equals(null) is false, so neither user field
            // is set here.
            if (attribute.Key.Equals(UserDefinedFieldTitle01))
            {
                // attribute.Value is dynamic, so its conversion to the string property is resolved
                // at run time; a value with no conversion to string fails there rather than at
                // compile time.
                tool.User01 = attribute.Value;
                return true;
            }
            if (attribute.Key.Equals(UserDefinedFieldTitle02))
            {
                tool.User02 = attribute.Value;
                return true;
            }

            // Any other key, e.g. "tag", is reported as not handled here.
            return false;
        }

        /// <summary>
        /// Documentation is built from the static lists, so it shows the default names user01 and
        /// user02 rather than any per-instance titles.
        /// </summary>
        public static string GetDocumentation() => FormatDocumentation("The ApiTool class defines the characteristics of a tool instance.", AttributeDefinitions, RelationshipDefinitions);
    }
}
