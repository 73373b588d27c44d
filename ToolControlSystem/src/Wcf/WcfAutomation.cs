/*
 * Models automation rules as a WCF data contract: a trigger action plus a condition tree and an
 * action list, both stored as compact JSON strings. WcfAutomation either receives the strings
 * directly or serializes the objects it is given. It rebuilds the objects lazily on first access
 * and caches them. AutomationConditional forms an AND/OR tree whose leaves hold integer values and
 * whose truth is evaluated from cached child results. AutomationAction holds a list of typed
 * action items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;
using System.Xml.Serialization;
using Common;
using Newtonsoft.Json;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfAutomation : ILoggable
    {
        /// <summary>
        /// Both cached objects are excluded from binary serialization and have no DataMember. A
        /// transported copy therefore rebuilds them from the serialized strings.
        /// </summary>
        [NonSerialized]
        private AutomationConditional mAutomationConditional;

        [NonSerialized]
        private AutomationAction mAutomationAction;

        protected WcfAutomation() { }

        public WcfAutomation(Int32 id, String name, LogActions triggerAction,
            String conditionalSerialized, String actionSerialized)
        {
            this.Id = id;
            this.Name = name;
            this.TriggerAction = triggerAction;
            this.ConditionalSerialized = conditionalSerialized;
            this.ActionSerialized = actionSerialized;
        }

        /// <summary>
        /// Leaves both serialized strings null. Delete is therefore true for an instance built only
        /// from an id.
        /// </summary>
        public WcfAutomation(Int32 id)
        {
            this.Id = id;
            this.Name = null;
            this.TriggerAction = LogActions.LogError;
            this.ConditionalSerialized = null;
            this.ActionSerialized = null;
        }

        /// <summary>
        /// Serializes both objects without indentation and also keeps the originals, so the getters
        /// return them without reparsing. The id defaults to -1 when none is given.
        /// </summary>
        public WcfAutomation(String name, LogActions triggerAction,
            AutomationConditional automationConditional, AutomationAction automationAction, Int32 id = -1)
        {
            this.Id = id;
            this.Name = name;
            this.TriggerAction = triggerAction;

            this.mAutomationConditional = automationConditional;
            this.ConditionalSerialized = JsonConvert.SerializeObject(automationConditional, Formatting.None);

            this.mAutomationAction = automationAction;
            this.ActionSerialized = JsonConvert.SerializeObject(automationAction, Formatting.None);
        }

        [DataMember]
        [ExcludeFromUpdateTest]
        public Int32 Id { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public LogActions TriggerAction { get; set; }

        [DataMember]
        [ExcludeFromStringCleanup]
        public String ConditionalSerialized { get; set; }

        [DataMember]
        [ExcludeFromStringCleanup]
        public String ActionSerialized { get; set; }

        /// <summary>
        /// An automation with no serialized action is treated as a deletion.
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public Boolean Delete => this.ActionSerialized == null;

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public AutomationConditional AutomationConditional
        {
            get
            {
                // When ConditionalSerialized is null, nothing is cached and null is returned on
                // every call.
                if (this.mAutomationConditional == null && this.ConditionalSerialized != null)
                {
                    this.mAutomationConditional = DeserializeAutomationConditional(ConditionalSerialized);
                }
                return this.mAutomationConditional;
            }
        }

        public static AutomationConditional DeserializeAutomationConditional(String serialized) => JsonConvert.DeserializeObject<AutomationConditional>(serialized);

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public AutomationAction AutomationAction
        {
            get
            {
                if(this.mAutomationAction == null && this.ActionSerialized != null)
                {
                    this.mAutomationAction = DeserializeAutomationAction(ActionSerialized);
                }
                return this.mAutomationAction;
            }
        }

        public static AutomationAction DeserializeAutomationAction(String serialized) => JsonConvert.DeserializeObject<AutomationAction>(serialized);

        public String LogInfo()
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.Id), this.Id));
            strBuilder.Append("Name = " + this.Name + "; ");
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.TriggerAction), this.TriggerAction));
            strBuilder.Append("ConditionalSerialized = " + this.ConditionalSerialized + "; ");
            strBuilder.Append("ActionSerialized = " + this.ActionSerialized + "; ");
            return strBuilder.ToString();
        }

    }

    /// <summary>
    /// JSON uses the short keys T, V and C. Null value and child lists are left out of the JSON.
    /// </summary>
    public class AutomationConditional : ILoggable
    {
        private AutomationConditional() { }

        /// <summary>
        /// Builds a leaf condition that carries zero or more integer values and no child
        /// conditions.
        /// </summary>
        public AutomationConditional(AutomationConditionalType conditionalType, List<Int32> valuesInt = null)
        {
            this.ConditionalType = conditionalType;
            this.ValuesInt = valuesInt;
        }

        public AutomationConditional(AutomationConditionalType conditionalType, Int32 valueInt)
        {
            this.ConditionalType = conditionalType;
            this.ValuesInt = new List<Int32>() { valueInt };
        }

        /// <summary>
        /// Builds an AND or OR node over child conditions, with no integer values.
        /// </summary>
        public AutomationConditional(AutomationConditionalType conditionalType, List<AutomationConditional> conditionals)
        {
            this.ConditionalType = conditionalType;
            this.Conditionals = conditionals;
        }

        [JsonProperty("T")]
        public AutomationConditionalType ConditionalType { get; set; }

        [JsonProperty("V", NullValueHandling = NullValueHandling.Ignore)]
        public List<Int32> ValuesInt { get; set; }

        [JsonProperty("C", NullValueHandling = NullValueHandling.Ignore)]
        public List<AutomationConditional> Conditionals { get; set; }

        /// <summary>
        /// Holds the evaluated or externally assigned truth. Null means not yet known.
        /// </summary>
        private Boolean? mIsTrue = null;

        [JsonIgnore]
        public Boolean? IsTrue
        {
            // A cached value is returned as is. Otherwise, an AND or OR node combines its
            // children's IsTrue. If no result can be decided, such as OR over [null, false], it
            // returns null and does not cache, so it re-evaluates on a later call. For leaf types
            // the getter only returns what was assigned through the setter.
            get
            {
                if(this.mIsTrue.HasValue)
                {
                    return this.mIsTrue;
                }
                else
                {
                    switch(this.ConditionalType)
                    {
                        case AutomationConditionalType.ConditionalOR:
                            // An OR is true once any child is true and false only when every child
                            // is false. An empty child list therefore gives false.
                            if(this.Conditionals.Any((c) => c.IsTrue.GetValueOrDefault()))
                            {
                                this.mIsTrue = true;
                            }
                            else if(this.Conditionals.All((c) => c.IsTrue == false))
                            {
                                this.mIsTrue = false;
                            }
                            break;
                        case AutomationConditionalType.ConditionalAND:
                            // An AND is false once any child is false and true only when every
                            // child is true. An empty child list therefore gives true.
                            if (this.Conditionals.Any((c) => c.IsTrue == false))
                            {
                                this.mIsTrue = false;
                            }
                            else if (this.Conditionals.All((c) => c.IsTrue.GetValueOrDefault()))
                            {
                                this.mIsTrue = true;
                            }
                            break;
                    }
                    return this.mIsTrue;
                }
            }
            set
            {
                this.mIsTrue = value;
            }
        }

        /// <summary>
        /// Returns this node followed by every descendant, depth first. For example, AND(A, OR(B,
        /// C)) yields [AND, A, OR, B, C].
        /// </summary>
        public List<AutomationConditional> GetFlattenedListOfConditionals()
        {
            var outList = new List<AutomationConditional>() { this };
            if(this.Conditionals != null)
            {
                outList.AddRange(this.Conditionals.SelectMany(c => c.GetFlattenedListOfConditionals()));
            }
            return outList;
        }

        /// <summary>
        /// Renders the tree as nested text, for example "(X = [1,2]) AND (Y = [NULL])". Any
        /// exception is logged and replaced by "&lt;type&gt; - ERROR".
        /// </summary>
        public String LogInfo()
        {
            try
            {
                switch (this.ConditionalType)
                {
                    case AutomationConditionalType.ConditionalAND:
                        return String.Join(" AND ", this.Conditionals.Select(c => "(" + c.LogInfo() + ")"));
                    case AutomationConditionalType.ConditionalOR:
                        return String.Join(" OR ", this.Conditionals.Select(c => "(" + c.LogInfo() + ")"));
                    default:
                        if (this.ValuesInt != null)
                        {
                            return String.Format("{0} = [{1}]", this.ConditionalType, String.Join(",", this.ValuesInt));
                        }
                        return String.Format("{0} = [NULL]", this.ConditionalType);
                }
            }
            catch(Exception ex)
            {
                Log.Write(ex);
                return String.Format("{0} - ERROR", this.ConditionalType);
            }
        }
    }

    public class AutomationAction : ILoggable
    {
        private AutomationAction() { }

        /// <summary>
        /// JSON stores the list under key "A", and the list is left out when null.
        /// </summary>
        public AutomationAction(List<ActionItem> actionList)
        {
            this.ActionList = actionList;
        }

        /// <summary>
        /// Wraps a single action. A null valueInt leaves ValuesInt null, so that key is absent from
        /// the JSON.
        /// </summary>
        public AutomationAction(AutomationActionType actionType, Int32? valueInt = null)
        {
            var valuesInt = valueInt.HasValue ? new List<Int32>() { valueInt.Value } : null;
            this.ActionList = new List<ActionItem>() { new ActionItem() { ActionType = actionType, ValuesInt = valuesInt } };
        }


        [JsonProperty("A", NullValueHandling = NullValueHandling.Ignore)]
        public List<ActionItem> ActionList { get; set; }

        /// <summary>
        /// Writes one line per action item, showing the type and its integer values. AdditionalInfo
        /// does not appear in this text.
        /// </summary>
        public String LogInfo()
        {
            return String.Join(Environment.NewLine, this.ActionList.Select((a) =>
            {
                if (a.ValuesInt != null)
                {
                    return String.Format("{0} = [{1}]", a.ActionType, String.Join(",", a.ValuesInt));
                }
                else
                {
                    return String.Format("{0} = [NULL]", a.ActionType);
                }
            }));
        }

        /// <summary>
        /// JSON keys are T (type), V (integer values) and A (additional strings). Null lists are
        /// omitted.
        /// </summary>
        public class ActionItem
        {
            [JsonProperty("T")]
            public AutomationActionType ActionType { get; set; }

            [JsonProperty("V", NullValueHandling = NullValueHandling.Ignore)]
            public List<Int32> ValuesInt { get; set; }

            [JsonProperty("A", NullValueHandling = NullValueHandling.Ignore)]
            public List<String> AdditionalInfo { get; set; }
        }
    }
}
