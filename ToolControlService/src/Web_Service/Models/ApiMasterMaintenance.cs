/*
 * Exposes a master maintenance, carried inside a MasterMaintenanceWithRelationshipInfo wrapper, as
 * an API resource. Eight optional integer attributes give the overdue and warning limits for each
 * of four measures: days, maintenance cycles, uses and issues. Three relationships point to the
 * master tool, the maintenance type and, when any exist, the tool maintenances. The static lists
 * go to the base constructor and are returned by both overrides and by GetDocumentation, so output
 * and documentation match.
 */
using System.Collections.Generic;
using Database.DataObjects;
using Newtonsoft.Json;

namespace ToolControlService.Web_Service.Models
{
    public class ApiMasterMaintenance : Web_Service.Models.AbstractApiModel<MasterMaintenanceWithRelationshipInfo>
    {
        public const string typeName = "mastermaintenances";

        public ApiMasterMaintenance(MasterMaintenanceWithRelationshipInfo maint) : base(maint, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = ApiMasterMaintenance.typeName;
            // Id comes from the nested MasterMaintenance record, not from the wrapper.
            this.Id = maint.MasterMaintenance.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Unlike ApiMasterTool, passes no extended filter list.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiMasterMaintenance class associates a Maintenance Type with a Master Tool and defines the warning and overdue limits to apply to all tool instances associated with the Master Tool.",
                AttributeDefinitions, RelationshipDefinitions
                );
        }

        /// <summary>
        /// Every attribute reads the nested MasterMaintenance, has a null ValueSetter and is
        /// Optional, so any limit may be absent. Each overdue value has a warning counterpart for
        /// the same measure. Going by the descriptions, overduedays 30 with warningdays 5 places
        /// the due date 30 days after the last maintenance and reports a warning 5 days before it.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                Name = "overduedays",
                ValueGetter = (item) => item.MasterMaintenance.OverdueDays,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "default number of days between a tool's last maintenance and the maintenance due date",
            },
            new DynamicPropertyDefinition()
            {
                Name = "overduemaintcycles",
                ValueGetter = (item) => item.MasterMaintenance.OverdueMaintCycles,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of maintenances allowed before additional action is required; for example, a blade is only allowed to be resharpened 12 times before needing to be scrapped",
            },
            new DynamicPropertyDefinition()
            {
                Name = "overdueuses",
                ValueGetter = (item) => item.MasterMaintenance.OverdueUses,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of times the tool can be used before requiring maintenance; multiple uses could occur during a single issue",
            },
            new DynamicPropertyDefinition()
            {
                Name = "overdueissues",
                ValueGetter = (item) => item.MasterMaintenance.OverdueIssues,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of times a tool can be issued before requiring maintenance",
            },
            new DynamicPropertyDefinition()
            {
                Name = "warningdays",
                ValueGetter = (item) => item.MasterMaintenance.WarningDays,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of days before the tool maintenance due date that a warning will be reported",
            },
            new DynamicPropertyDefinition()
            {
                Name = "warningmaintcycles",
                ValueGetter = (item) => item.MasterMaintenance.WarningMaintCycles,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of cycles before the tool maintenance cycle limit that a warning will be reported",
            },
            new DynamicPropertyDefinition()
            {
                Name = "warninguses",
                ValueGetter = (item) => item.MasterMaintenance.WarningUses,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of uses before the tool maintenance uses limit that a warning will be reported",
            },
            new DynamicPropertyDefinition()
            {
                Name = "warningissues",
                ValueGetter = (item) => item.MasterMaintenance.WarningIssues,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "number of times the tool can be issued before reaching the tool maintenance issue limit that a warning will be reported",
            },
        };
        /// <summary>
        /// Relationships carry key values, not full objects. mastertool and maintenancetype take
        /// their foreign key from the nested record and use the other models' typeName constants,
        /// so both links are required.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
            {
                new DynamicPropertyDefinition()
                {
                    // The toolmaintenances entry uses the master maintenance's own Id as its key
                    // only when item.HasMaintenances is true; otherwise the key is null. A master
                    // maintenance with no tool maintenances therefore gets a null link. Its type
                    // string is a literal, not a typeName constant.
                    Name = "mastertool",
                    ValueGetter = (item) => item.MasterMaintenance.MasterToolId,
                    TypeName = ApiMasterTool.typeName,
                    ClassType = ApiMasterTool.typeName,
                    Optional = false,
                    Description = "master tool associated with this master maintenance"
                },
                new DynamicPropertyDefinition()
                {
                    Name = "maintenancetype",
                    ValueGetter = (item) => item.MasterMaintenance.MaintenanceTypeId,
                    TypeName = ApiMaintenanceType.typeName,
                    ClassType = ApiMaintenanceType.typeName,
                    Optional = false,
                    Description = "maintenance type associated with this master maintenance"
                },
                new DynamicPropertyDefinition()
                {
                    Name = "toolmaintenances",
                    ValueGetter = (item) => item.HasMaintenances ? item.MasterMaintenance.Id : (int?)null,
                    TypeName = "toolmaintenancesformastermaintance",
                    ClassType = "toolmaintenancesformastermaintance",
                    Optional = true,
                    Description = "all tool maintenances associated with this master maintenance."
                },
            };
    }
}
