using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// What ApiControllerHelper needs from a model without knowing its item type.
    /// </summary>
    internal interface IApiModel
    {
        /// <summary>
        /// The resource type and ids that a relationship points to, when it may be included.
        /// </summary>
        IEnumerable<(string TypeName, int Id)> GetIncludeIds(string relationshipName);
    }

    /// <summary>
    /// A JSON:API resource ("type", "id", "attributes", "relationships") over an item of type T. The
    /// attribute and relationship definitions read values from the item for responses and write
    /// request values onto an item: a new one (UpdateObject, for posts) or an existing one
    /// (ApplyTo, for patches). Relationship values are {"data": {"type", "id"}} objects, or arrays
    /// of them.
    /// </summary>
    public abstract class AbstractApiModel<T> : IApiModel
    {
        public class DynamicPropertyDefinition
        {
            public string Name { get; set; }

            public Func<T, object> ValueGetter { get; set; }

            /// <summary>
            /// Null makes the property read-only.
            /// </summary>
            public Action<(T item, dynamic value)> ValueSetter { get; set; }

            public string ClassType { get; set; }

            /// <summary>
            /// Resource type of a relationship's target.
            /// </summary>
            public string TypeName { get; set; }

            public bool Optional { get; set; }

            public bool IncludeSupported { get; set; } = true;

            public string Description { get; set; }
        }

        private T mUpdateObject;
        private bool mUpdateObjectBuilt;

        protected AbstractApiModel()
        {
        }

        protected AbstractApiModel(T item, List<DynamicPropertyDefinition> attributeDefinitions, List<DynamicPropertyDefinition> relationshipDefinitions)
        {
            UpdateObject = item;
            mUpdateObjectBuilt = true;
            AttributeDictionary = attributeDefinitions.ToDictionary(d => d.Name, d => d.ValueGetter(item));
            RelationshipDictionary = relationshipDefinitions.ToDictionary(d => d.Name, d => (object)new Dictionary<string, object>
            {
                ["data"] = RelationshipData(d.ValueGetter(item), d.TypeName)
            });
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("attributes")]
        public Dictionary<string, object> AttributeDictionary { get; set; }

        [JsonProperty("relationships")]
        public Dictionary<string, object> RelationshipDictionary { get; set; }

        /// <summary>
        /// The item the model was made from, or for a model read from a request a new item
        /// (CreateNewUpdateObject) with the request's values written onto it.
        /// </summary>
        [JsonIgnore]
        public T UpdateObject
        {
            get
            {
                if (!mUpdateObjectBuilt)
                {
                    mUpdateObjectBuilt = true;
                    CreateNewUpdateObject();
                    ApplyTo(mUpdateObject);
                }
                return mUpdateObject;
            }
            protected set { mUpdateObject = value; }
        }

        protected abstract List<DynamicPropertyDefinition> GetAttributeDefinitions();

        protected abstract List<DynamicPropertyDefinition> GetRelationshipDefinitions();

        protected virtual void CreateNewUpdateObject()
        {
            throw new ToolControlException(new ConditionInfo(ConditionCodes.ILLEGAL_OPERATION, AttributeErrorCondition, $"{GetType().Name} cannot be created"));
        }

        protected virtual ConditionLocations AttributeErrorCondition => ConditionLocations.ApiAttributes;

        protected virtual ConditionLocations RelationshipErrorCondition => ConditionLocations.ApiRelationships;

        /// <summary>
        /// Lets a model take an attribute (a KeyValuePair of name and value) that its definitions do
        /// not name; true when it was taken.
        /// </summary>
        protected virtual bool AssignAttributeSpecial(dynamic attribute, T assignee)
        {
            return false;
        }

        /// <summary>
        /// Writes the request's attributes and relationships onto the item. A name that no
        /// definition has, a read-only property or a value its setter refuses throws.
        /// </summary>
        public void ApplyTo(T item)
        {
            foreach (var attribute in AttributeDictionary ?? new Dictionary<string, object>())
            {
                if (!AssignAttributeSpecial(attribute, item))
                {
                    Assign(GetAttributeDefinitions(), attribute.Key, attribute.Value, item, AttributeErrorCondition);
                }
            }
            foreach (var relationship in RelationshipDictionary ?? new Dictionary<string, object>())
            {
                Assign(GetRelationshipDefinitions(), relationship.Key, relationship.Value, item, RelationshipErrorCondition);
            }
        }

        private static void Assign(List<DynamicPropertyDefinition> definitions, string name, object value, T item, ConditionLocations errorLocation)
        {
            var definition = definitions.FirstOrDefault(d => d.Name == name);
            if (definition?.ValueSetter == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ILLEGAL_OPERATION, errorLocation, $"'{name}' cannot be set"));
            }
            // JSON numbers arrive as long; an int lets the setters assign them to int properties.
            if (value is long l && l >= int.MinValue && l <= int.MaxValue)
            {
                value = (int)l;
            }
            try
            {
                definition.ValueSetter((item, value));
            }
            catch (Exception e)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.BadValue, errorLocation, $"Invalid value for '{name}'"), e);
            }
        }

        private static object RelationshipData(object value, string typeName)
        {
            switch (value)
            {
                case null:
                    return null;
                case string _:
                case int _:
                case long _:
                    return new { type = typeName, id = value.ToString() };
                case IEnumerable list:
                    return list.Cast<object>().Select(v => RelationshipData(v, typeName)).ToList();
                default:
                    return new { type = typeName, meta = value };
            }
        }

        IEnumerable<(string TypeName, int Id)> IApiModel.GetIncludeIds(string relationshipName)
        {
            var definition = GetRelationshipDefinitions().FirstOrDefault(d => d.Name == relationshipName && d.IncludeSupported);
            var value = definition?.ValueGetter(UpdateObject);
            var values = value is IEnumerable list && !(value is string) ? list.Cast<object>() : new[] { value };
            return values.OfType<int>().Select(id => (definition.TypeName, id));
        }

        /// <summary>
        /// HTML description of a resource: its text, then a table of its attributes, its
        /// relationships and any extra filters.
        /// </summary>
        protected static string FormatDocumentation(string description, List<DynamicPropertyDefinition> attributes,
            List<DynamicPropertyDefinition> relationships, List<string> extendedFilters = null)
        {
            var html = new StringBuilder($"<p>{HttpUtility.HtmlEncode(description)}</p>");
            void Table(string title, List<DynamicPropertyDefinition> definitions)
            {
                html.Append($"<h3>{title}</h3><table><tr><th>name</th><th>type</th><th>optional</th><th>writable</th><th>description</th></tr>");
                foreach (var d in definitions)
                {
                    html.Append($"<tr><td>{d.Name}</td><td>{d.ClassType}</td><td>{d.Optional}</td><td>{d.ValueSetter != null}</td><td>{HttpUtility.HtmlEncode(d.Description)}</td></tr>");
                }
                html.Append("</table>");
            }
            Table("attributes", attributes);
            Table("relationships", relationships);
            if (extendedFilters?.Count > 0)
            {
                html.Append("<h3>extended filters</h3><ul>" + string.Concat(extendedFilters.Select(f => $"<li>{f}</li>")) + "</ul>");
            }
            return html.ToString();
        }
    }
}
