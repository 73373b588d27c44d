/*
 * Exposes a master tool and its relationship info as an API resource. Six attributes read the
 * nested MasterTool. Seven relationships link to issue behaviors, units and verification values,
 * to master maintenances, and to kit parent and child entries taken from the wrapper. The static
 * lists go to the base constructor and are returned by both overrides. GetDocumentation also
 * passes an extended filter list, which the other models here do not.
 */
using System.Collections.Generic;
using Database.DataObjects;
using Newtonsoft.Json;

namespace ToolControlService.Web_Service.Models
{
    public class ApiMasterTool : Web_Service.Models.AbstractApiModel<MasterToolWithRelationshipInfo>
    {
        public const string typeName = "mastertools";

        public ApiMasterTool(MasterToolWithRelationshipInfo mtwr) : base(mtwr, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = ApiMasterTool.typeName;
            // Id comes from the nested MasterTool record, not from the wrapper.
            this.Id = mtwr.MasterTool.Id.ToString();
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
        /// Every attribute has a null ValueSetter. deactivated, partnumber and description are
        /// required; imageupdated, defaulttolerance and tag are Optional and may be absent.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                Name = "deactivated",
                ValueGetter = (item) => item.MasterTool.Deactivated,
                ValueSetter = null,
                ClassType = "boolean",
                Optional = false,
                Description = "when set to TRUE all associations have been/will be removed and the Master Tool will not be available for use; it is kept for historical records."
            },
            new DynamicPropertyDefinition()
            {
                Name = "partnumber",
                ValueGetter = (item) => item.MasterTool.PartNumber,
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined part number applied to all associated tool instances"
            },
            new DynamicPropertyDefinition()
            {
                Name = "description",
                ValueGetter = (item) => item.MasterTool.Description,
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined description applied to all associated tool instances"
            },
            new DynamicPropertyDefinition()
            {
                Name = "imageupdated",
                ValueGetter = (item) => item.MasterTool.ImageUpdated,
                ValueSetter = null,
                ClassType = "datetime",
                Optional = true,
                Description = "date and time that the associated image was updated; not used if no image is associated",
            },
            new DynamicPropertyDefinition()
            {
                Name = "defaulttolerance",
                ValueGetter = (item) => item.MasterTool.DefaultTolerance,
                ValueSetter = null,
                ClassType = "int",
                Optional = true,
                Description = "default tool detection tolerance for associated tool instances; can be overridden by the tool instance; only applicalbe for tool instances contained in optical toolboxes",
            },
            new DynamicPropertyDefinition()
            {
                Name = "tag",
                ValueGetter = (item) => item.MasterTool.Tag,
                ValueSetter = null,
                ClassType = "string",
                Optional = true,
                Description = "barcode, RFID tag, etc. that uniquely identifies this master tool",
            },
        };
        /// <summary>
        /// Most relationship types are string literals ("issuebehaviors", "units", "verification",
        /// "mastertoolparentchild"); only maintenances uses a typeName constant. IncludeSupported
        /// is set to true on the two verification links and explicitly to false on parents and
        /// children. The remaining entries leave it unset.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                // The IssueBehavior enum is cast to int, so the link carries the enum's numeric
                // value: a member with value 2 links to issuebehaviors id 2. The other getters
                // pass their values through unchanged. parents reads KitParents and children reads
                // KitTemplate, and both use the same parent-child type.
                Name = "issuebehavior",
                ValueGetter = (item) => (int)item.MasterTool.IssueBehavior,
                TypeName = "issuebehaviors",
                ClassType = "issuebehaviors",
                Optional = false,
                Description = "type of tool applied to all associated tool instances"
            },
            new DynamicPropertyDefinition()
            {
                Name = "issueunit",
                ValueGetter = (item) => item.MasterTool.IssueUnit,
                TypeName = "units",
                ClassType = "units",
                Optional = true,
                Description = "units of quantity applied to all associated tool instances"
            },
            new DynamicPropertyDefinition()
            {
                Name = "returnverify",
                ValueGetter = (item) => item.MasterTool.ReturnVerify,
                TypeName = "verification",
                IncludeSupported = true,
                ClassType = "verification",
                Optional = true,
                Description = "type of verification required when an associated tool instance is returned"
            },
            new DynamicPropertyDefinition()
            {
                Name = "issueverify",
                ValueGetter = (item) => item.MasterTool.IssueVerify,
                TypeName = "verification",
                IncludeSupported = true,
                ClassType = "verification",
                Optional = true,
                Description = "type of verification required when an associated tool instance is issued"
            },
            new DynamicPropertyDefinition()
            {
                Name = "maintenances",
                ValueGetter = (item) => item.MasterMaintenances,
                TypeName = ApiMasterMaintenance.typeName,
                ClassType = ApiMasterMaintenance.typeName,
                Optional = true,
                Description = "list of master maintenances applied to all associated tool instances"
            },
            new DynamicPropertyDefinition()
            {
                Name = "parents",
                ValueGetter = (item) => item.KitParents,
                TypeName = "mastertoolparentchild",
                IncludeSupported = false,
                ClassType = "mastertoolparentchild",
                Optional = true,
                Description = "list of all kit templates that contain this Master Tool"
            },
            new DynamicPropertyDefinition()
            {
                Name = "children",
                ValueGetter = (item) => item.KitTemplate,
                TypeName = "mastertoolparentchild",
                IncludeSupported = false,
                ClassType = "mastertoolparentchild",
                Optional = true,
                Description = "list of all Master Tools contained in the kit template of this Master Tool"
            },
        };

        /// <summary>
        /// Extra filter names passed to FormatDocumentation alongside the definitions;
        /// description_search is the only entry.
        /// </summary>
        [JsonIgnore]
        static List<string> ExtendedFilterDefinitions = new List<string>
        {
            "description_search"
        };

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiMasterTool class defines common information and behaviors (such as part number, description, maintenances, etc...) for all associated tool instances.",
                AttributeDefinitions, RelationshipDefinitions, ExtendedFilterDefinitions
                );
        }
    }
}
