/*
 * Presents one WcfEventLog entry as a JSON:API resource of type "eventlogs", and the base
 * constructor fills its attributes and relationships from the item through the static definitions.
 * No definition has a ValueSetter, and CreateNewUpdateObject is not overridden, so any ApplyTo
 * with values throws and a model read from a request cannot build an item.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Read-only model of one event log entry.
    /// </summary>
    public class ApiEventlog : AbstractApiModel<WcfEventLog>
    {
        /// <summary>
        /// ApiControllerHelper.ItemGetters finds this public static field by reflection and keys
        /// include lookups by its value when a GetItem returns this type.
        /// </summary>
        public const string typeName = "eventlogs";

        public ApiEventlog(WcfEventLog item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The JSON:API id is the entry's ID as a string.
            Id = item.ID.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// Without a ValueSetter every attribute is read-only, so the documentation table shows
        /// writable as False.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "eventtime", ValueGetter = item => item.EventTime, ClassType = "datetime", Optional = false, Description = "time of the event (UTC)" },
            new DynamicPropertyDefinition { Name = "workorder", ValueGetter = item => item.WorkOrder, ClassType = "string", Optional = true, Description = "work order the event was recorded under" },
            new DynamicPropertyDefinition { Name = "quantity", ValueGetter = item => item.Quantity, ClassType = "decimal", Optional = true, Description = "quantity of the tool involved" },
            new DynamicPropertyDefinition { Name = "drawer", ValueGetter = item => item.Drawer, ClassType = "int", Optional = true, Description = "drawer of the device involved" },
            new DynamicPropertyDefinition { Name = "data", ValueGetter = item => item.Data, ClassType = "string", Optional = true, Description = "additional information about the event" },
        };

        /// <summary>
        /// Relationship values are ids: action is cast to int, so value 3 gives data
        /// {"type":"logactions","id":"3"}. Where an id is null, the data is null. Int values are
        /// also what GetIncludeIds yields for "included".
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "action", ValueGetter = item => (int)item.Action, TypeName = "logactions", ClassType = "logactions", Optional = false, Description = "kind of event" },
            new DynamicPropertyDefinition { Name = "tool", ValueGetter = item => item.ToolId, TypeName = "tools", ClassType = "tools", Optional = true, Description = "tool instance involved" },
            new DynamicPropertyDefinition { Name = "employee", ValueGetter = item => item.EmployeeId, TypeName = "employees", ClassType = "employees", Optional = true, Description = "employee who caused the event" },
            new DynamicPropertyDefinition { Name = "affectedemployee", ValueGetter = item => item.AffectedEmployeeId, TypeName = "employees", ClassType = "employees", Optional = true, Description = "employee the event applies to" },
            new DynamicPropertyDefinition { Name = "sourcelocation", ValueGetter = item => item.LocationSourceID, TypeName = "locations", ClassType = "locations", Optional = true, Description = "location the event came from" },
            new DynamicPropertyDefinition { Name = "destlocation", ValueGetter = item => item.LocationDestID, TypeName = "locations", ClassType = "locations", Optional = true, Description = "location the event went to" },
            new DynamicPropertyDefinition { Name = "locationgeneric", ValueGetter = item => item.LocationGenericID, TypeName = "locationgenerics", ClassType = "locationgenerics", Optional = true, Description = "generic location involved" },
            new DynamicPropertyDefinition { Name = "group", ValueGetter = item => item.GroupID, TypeName = "groups", ClassType = "groups", Optional = true, Description = "group involved" },
        };

        /// <summary>
        /// Passes no extended filters, so the HTML has only the description and the two tables.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiEventlog class is one entry of the event log, the history of everything done in the tool control system.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
