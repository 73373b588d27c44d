/*
 * Maps an employee's temporary badge to a "temporarybadges" resource whose id is the employee id.
 * Badge, end time and employee all have setters. They write into the update object, which
 * CreateNewUpdateObject creates as an empty WcfTemporaryBadge.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The temporary badge of an employee; its id is the employee's id.
    /// </summary>
    public class ApiTemporaryBadge : AbstractApiModel<WcfTemporaryBadge>
    {
        public const string typeName = "temporarybadges";

        public ApiTemporaryBadge(WcfTemporaryBadge item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = item.EmployeeId.ToString();
        }

        [JsonConstructor]
        protected ApiTemporaryBadge() { }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        protected override void CreateNewUpdateObject()
        {
            // No nested object is needed here because every setter writes straight onto the badge
            // object itself.
            UpdateObject = new WcfTemporaryBadge();
        }

        /// <summary>
        /// Endtime goes through Convert.ToDateTime, which accepts a DateTime or a date string that
        /// can be parsed, and yields DateTime.MinValue for null. The badge value is cast directly
        /// to string.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "badge", ValueGetter = item => item.Badge,
                ValueSetter = x => x.item.Badge = (string)x.value,
                ClassType = "string", Optional = false, Description = "badge number of the temporary badge"
            },
            new DynamicPropertyDefinition
            {
                Name = "endtime", ValueGetter = item => item.EndTime,
                ValueSetter = x => x.item.EndTime = Convert.ToDateTime(x.value),
                ClassType = "datetime", Optional = false, Description = "time the temporary badge stops working"
            },
        };

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // The employee id arrives as x.value.data.id, the data member of a relationship
                // object, and is cast to int.
                Name = "employee", ValueGetter = item => item.EmployeeId,
                ValueSetter = x => x.item.EmployeeId = (int)x.value.data.id,
                TypeName = "employees", ClassType = "employees", Optional = false, Description = "employee holding the temporary badge"
            },
        };

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiTemporaryBadge class is a badge that an employee may use until its end time.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
