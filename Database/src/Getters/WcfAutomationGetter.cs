/*
 * Maps rows of the Automations table to WcfAutomation objects, reading the name, the trigger
 * action and the two serialized strings through the base reader helpers. The trigger is stored as
 * an integer and cast to LogActions.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfAutomationGetter : AbstractGetter<WcfAutomation>
    {
        public override string Table { get; } = "Automations";
        protected override string LocalAlias { get; } = "auto";

        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "Id",
            "Name",
            "TriggerAction",
            "ConditionalSerialized",
            "ActionSerialized"
        };

        public WcfAutomationGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        public WcfAutomation ExtractFromDataReader(DbDataReader dr, int id)
        {
            return new WcfAutomation(
                id: id,
                name: ReadString(dr, "Name"),
                triggerAction: (LogActions)ReadInt(dr, "TriggerAction"),
                conditionalSerialized: ReadString(dr, "ConditionalSerialized"),
                actionSerialized: ReadString(dr, "ActionSerialized"));
        }

        public override WcfAutomation ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID, as an unmatched left join gives, yields null instead of an automation.
            // Otherwise the ID goes to the overload that reads the remaining columns.
            var id = ExtractIdFromDataReader(dr);
            if (id == null)
                return null;
            return ExtractFromDataReader(dr, id.Value);
        }
    }
}
