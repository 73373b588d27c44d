/*
 * Describes one issued entry of a tool as an "issuedtoolinstances" resource. The constructor
 * passes the entry and both static definition lists to the base model. The base model reads fields
 * through each ValueGetter and writes them through each ValueSetter.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// One issued entry of a tool: to whom, where and under which work order.
    /// </summary>
    public class ApiIssuedToolInstance : AbstractApiModel<WcfIssuedTool>
    {
        public const string typeName = "issuedtoolinstances";

        public ApiIssuedToolInstance(WcfIssuedTool item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The id is LoggingToolId rather than ToolId, so two entries for the same tool get
            // distinct ids as long as their LoggingToolId values differ. The tool itself is
            // reported separately through the tool relationship.
            Id = item.LoggingToolId.ToString();
        }

        /// <summary>
        /// Newtonsoft.Json uses this private parameterless constructor when it builds an instance
        /// from a request body.
        /// </summary>
        [JsonConstructor]
        private ApiIssuedToolInstance() { }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// Only workorder and quantity have setters, so issuedtime and intransit are reported but
        /// cannot be written. Quantity is cast to decimal, so fractional amounts such as 2.5 pass
        /// through unchanged.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "issuedtime", ValueGetter = item => item.IssuedTime, ClassType = "datetime", Optional = false, Description = "time the tool was issued (UTC)" },
            new DynamicPropertyDefinition { Name = "intransit", ValueGetter = item => item.InTransit, ClassType = "boolean", Optional = false, Description = "TRUE while the tool is on its way between locations" },
            new DynamicPropertyDefinition
            {
                Name = "workorder", ValueGetter = item => item.WorkOrder,
                ValueSetter = x => x.item.WorkOrder = (string)x.value,
                ClassType = "string", Optional = true, Description = "work order the tool is issued under"
            },
            new DynamicPropertyDefinition
            {
                Name = "quantity", ValueGetter = item => item.Quantity,
                ValueSetter = x => x.item.Quantity = (decimal)x.value,
                ClassType = "decimal", Optional = false, Description = "quantity issued"
            },
        };

        /// <summary>
        /// Employee, location and locationgeneric take their ids from x.value.data.id, the data
        /// member of a relationship object, and tool and issuebehavior have no setter. The issue
        /// behavior enum is cast to int, so it is reported as a numeric id like the other
        /// relationship getters return.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "tool", ValueGetter = item => item.ToolId, TypeName = "tools", ClassType = "tools", Optional = false, Description = "tool instance issued" },
            new DynamicPropertyDefinition
            {
                Name = "employee", ValueGetter = item => item.EmployeeId,
                ValueSetter = x => x.item.EmployeeId = (int)x.value.data.id,
                TypeName = "employees", ClassType = "employees", Optional = false, Description = "employee the tool is issued to"
            },
            new DynamicPropertyDefinition
            {
                Name = "location", ValueGetter = item => item.LocationId,
                ValueSetter = x => x.item.LocationId = (int)x.value.data.id,
                TypeName = "locations", ClassType = "locations", Optional = true, Description = "work location the tool is issued to"
            },
            new DynamicPropertyDefinition
            {
                Name = "locationgeneric", ValueGetter = item => item.GenericId,
                ValueSetter = x => x.item.GenericId = (int)x.value.data.id,
                TypeName = "locationgenerics", ClassType = "locationgenerics", Optional = true, Description = "generic sub-location the tool is issued to"
            },
            new DynamicPropertyDefinition { Name = "issuebehavior", ValueGetter = item => (int)item.IssueBehavior, TypeName = "issuebehaviors", ClassType = "issuebehaviors", Optional = false, Description = "how the tool is issued" },
        };

        public static string GetDocumentation()
        {
            // The help text is built from the summary sentence and both definition lists.
            return FormatDocumentation("The ApiIssuedToolInstance class is one issued entry of a tool instance; patching it issues or returns the tool remotely.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
