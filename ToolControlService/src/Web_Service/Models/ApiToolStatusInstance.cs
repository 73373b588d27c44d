/*
 * Exposes one status applied to a tool as a "toolstatusinstances" resource whose id joins the tool
 * id and the status type id. Date applied and the notes fields have no setter. Info and the tool,
 * status type and employee relationships have setters that write into the update object.
 * CreateNewUpdateObject builds that object from -1, -1 and the current UTC time before any setter
 * runs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// One status applied to a tool; the tool and the status type together identify it.
    /// </summary>
    public class ApiToolStatusInstance : AbstractApiModel<WcfToolStatus>
    {
        public const string typeName = "toolstatusinstances";

        public ApiToolStatusInstance(WcfToolStatus item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // For example, ToolID 7 with StatusID 2 gives "7-2". The same status type applied to
            // the same tool would always produce the same id.
            Id = $"{item.ToolID}-{item.StatusID}";
        }

        [JsonConstructor]
        protected ApiToolStatusInstance() { }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        protected override void CreateNewUpdateObject()
        {
            // The third argument is the current UTC time, taken at the moment the update object is
            // built.
            UpdateObject = new WcfToolStatus(-1, -1, DateTime.UtcNow);
        }

        /// <summary>
        /// Systemnotes, usernotes and expiresafterminutes read through item.Data?, so a status with
        /// no Data gives null for all three instead of throwing. Info is cast to int?, so a null
        /// request value clears it.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "dateapplied", ValueGetter = item => item.DateApplied, ClassType = "datetime", Optional = false, Description = "time the status was applied (UTC)" },
            new DynamicPropertyDefinition { Name = "systemnotes", ValueGetter = item => item.Data?.SystemNotes, ClassType = "string", Optional = true, Description = "notes added by the system" },
            new DynamicPropertyDefinition { Name = "usernotes", ValueGetter = item => item.Data?.UserNotes, ClassType = "string", Optional = true, Description = "notes added by employees" },
            new DynamicPropertyDefinition
            {
                Name = "info", ValueGetter = item => item.Info,
                ValueSetter = x => x.item.Info = (int?)x.value,
                ClassType = "int", Optional = true, Description = "additional value of the status"
            },
            new DynamicPropertyDefinition { Name = "expiresafterminutes", ValueGetter = item => item.Data?.ExpiresAfterMinutes, ClassType = "int", Optional = true, Description = "minutes after which the status is removed by itself" },
        };

        /// <summary>
        /// Each setter casts x.value.data.id, the data member of a relationship object, to int.
        /// Employee is optional, while tool and statustype are required.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "tool", ValueGetter = item => item.ToolID,
                ValueSetter = x => x.item.ToolID = (int)x.value.data.id,
                TypeName = "tools", ClassType = "tools", Optional = false, Description = "tool instance the status applies to"
            },
            new DynamicPropertyDefinition
            {
                Name = "statustype", ValueGetter = item => item.StatusID,
                ValueSetter = x => x.item.StatusID = (int)x.value.data.id,
                TypeName = "statustypes", ClassType = "statustypes", Optional = false, Description = "type of the status"
            },
            new DynamicPropertyDefinition
            {
                Name = "employee", ValueGetter = item => item.EmployeeID,
                ValueSetter = x => x.item.EmployeeID = (int)x.value.data.id,
                TypeName = "employees", ClassType = "employees", Optional = true, Description = "employee who applied the status"
            },
        };

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiToolStatusInstance class is one status applied to a tool instance.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
