/*
 * Exposes the maintenance state of one tool under one master maintenance as a "toolmaintenances"
 * resource. The id joins the two keys with a hyphen, and both keys are also returned as
 * relationships. All six attributes are optional and writable, and a null in the request is stored
 * as null. The two relationships have no setter, so the pair that identifies the record cannot be
 * changed through them. The list resources for a tool and for a master maintenance build their
 * entries with this class.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The maintenance state of one tool for one master maintenance.
    /// </summary>
    public class ApiToolMaintenanceInstance : AbstractApiModel<WcfToolMaintenance>
    {
        public const string typeName = "toolmaintenances";

        public ApiToolMaintenanceInstance(WcfToolMaintenance item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // For example, ToolId 12 and MasterMaintenanceId 3 give the id "12-3". One tool can
            // have one record per master maintenance, and the pair keeps those ids distinct.
            Id = $"{item.ToolId}-{item.MasterMaintenanceId}";
        }

        [JsonConstructor]
        private ApiToolMaintenanceInstance() { }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() => AttributeDefinitions;

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() => RelationshipDefinitions;

        /// <summary>
        /// The date setters test for null first because Convert.ToDateTime turns null into
        /// DateTime.MinValue, and the check keeps a null in the request as a null date. The
        /// counters are cast to uint?, so a null value clears the counter instead of setting it to
        /// zero.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "datelastmaintenance", ValueGetter = item => item.DateLastMaintenance,
                ValueSetter = x => x.item.DateLastMaintenance = x.value == null ? (DateTime?)null : Convert.ToDateTime(x.value),
                ClassType = "datetime", Optional = true, Description = "time of the tool's last maintenance"
            },
            new DynamicPropertyDefinition
            {
                Name = "cycles", ValueGetter = item => item.Cycles,
                ValueSetter = x => x.item.Cycles = (uint?)x.value,
                ClassType = "int", Optional = true, Description = "maintenances done since the count was last reset"
            },
            new DynamicPropertyDefinition
            {
                Name = "uses", ValueGetter = item => item.Uses,
                ValueSetter = x => x.item.Uses = (uint?)x.value,
                ClassType = "int", Optional = true, Description = "uses since the last maintenance"
            },
            new DynamicPropertyDefinition
            {
                Name = "issues", ValueGetter = item => item.Issues,
                ValueSetter = x => x.item.Issues = (uint?)x.value,
                ClassType = "int", Optional = true, Description = "issues since the last maintenance"
            },
            new DynamicPropertyDefinition
            {
                Name = "duedate", ValueGetter = item => item.DueDate,
                ValueSetter = x => x.item.DueDate = x.value == null ? (DateTime?)null : Convert.ToDateTime(x.value),
                ClassType = "datetime", Optional = true, Description = "date the next maintenance is due"
            },
            new DynamicPropertyDefinition
            {
                Name = "warningdate", ValueGetter = item => item.WarningDate,
                ValueSetter = x => x.item.WarningDate = x.value == null ? (DateTime?)null : Convert.ToDateTime(x.value),
                ClassType = "datetime", Optional = true, Description = "date from which the coming maintenance is warned of"
            },
        };

        /// <summary>
        /// The mastermaintenance relationship reuses ApiMasterMaintenance.typeName, so its type
        /// string follows that model.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition { Name = "tool", ValueGetter = item => item.ToolId, TypeName = "tools", ClassType = "tools", Optional = false, Description = "tool instance maintained" },
            new DynamicPropertyDefinition { Name = "mastermaintenance", ValueGetter = item => item.MasterMaintenanceId, TypeName = ApiMasterMaintenance.typeName, ClassType = ApiMasterMaintenance.typeName, Optional = false, Description = "master maintenance that sets the limits" },
        };

        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiToolMaintenanceInstance class is the maintenance state of a tool instance for one of its master maintenances.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
