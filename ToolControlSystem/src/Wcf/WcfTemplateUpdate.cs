/*
 * Carries a location template's name, its generic-location entries and a delete flag, and flattens
 * them into one log line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A location template (a row of the LocationTemplates table) with the generic locations it
    /// offers. Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTemplateUpdate : ILoggable, IScreenObject, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// May be null; LogInfo skips it then.
        /// </summary>
        [DataMember]
        public WcfTemplateGenericJunction[] Generics { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        public string DisplayName => Name;

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("Name = " + Name + "; ");
            if (Generics != null)
            {
                // Each entry's text is appended with no label or separator, so generics 3 and 5
                // log as "GenericId = 3; WorkOrderEnabled = True; GenericId = 5; ..." between Name
                // and Delete.
                foreach (var generic in Generics)
                {
                    // A null entry appends nothing, because the null-conditional call yields null.
                    sb.Append(generic?.LogInfo());
                }
            }
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
