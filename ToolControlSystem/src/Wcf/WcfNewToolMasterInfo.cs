/*
 * Extends the default tool record with a nullable unit id. Both constructors end in the base
 * constructor, and LogInfo appends the unit to the base log text.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A default tool with the unit of its master, enough to create the master of a new tool.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfNewToolMasterInfo : WcfDefaultTool
    {
        public WcfNewToolMasterInfo(int id, string partNumber, string description, int masterIdDefault, IssueBehavior issueBehavior, int? unitsId)
            : base(id, partNumber, description, masterIdDefault, issueBehavior)
        {
            UnitsId = unitsId;
        }

        /// <summary>
        /// Copies the five base fields from an existing default tool and adds the unit; defaultTool
        /// must not be null, because its members are read directly.
        /// </summary>
        public WcfNewToolMasterInfo(WcfDefaultTool defaultTool, int? unitsId)
            : this(defaultTool.Id, defaultTool.PartNumber, defaultTool.Description, defaultTool.MasterIdDefault, defaultTool.IssueBehavior, unitsId)
        {
        }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? UnitsId { get; set; }

        public override string LogInfo()
        {
            // For example, a unit of 4 appends "UnitsId = 4; " and a null unit appends "UnitsId =
            // ; ".
            return base.LogInfo() + $"{nameof(UnitsId)} = {UnitsId}; ";
        }
    }
}
