using System;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The issue rule of a category (a row of the IssueRules table), keyed by the category; the
    /// rule itself is stored as JSON. Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssueRule : ILoggable
    {
        public WcfIssueRule(int categoryId, string name, string ruleSerialized)
        {
            CategoryId = categoryId;
            Name = name;
            RuleSerialized = ruleSerialized;
        }

        /// <summary>
        /// Removes the rule of the category.
        /// </summary>
        public WcfIssueRule(int categoryId)
        {
            CategoryId = categoryId;
            Delete = true;
        }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int CategoryId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        [ExcludeFromStringCleanup]
        public string RuleSerialized { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// RuleSerialized parsed; null when there is none. Throws when it is not valid JSON.
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public JObject Rule => string.IsNullOrWhiteSpace(RuleSerialized) ? null : JsonConvert.DeserializeObject<JObject>(RuleSerialized);

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(CategoryId)} = {CategoryId}; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append("RuleSerialized = " + RuleSerialized + "; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
