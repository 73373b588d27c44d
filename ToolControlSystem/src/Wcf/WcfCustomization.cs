using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A saved user customization (a row of the Customizations table), e.g. a screen layout; its
    /// settings travel as serialized text.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomization : ILoggable
    {
        public WcfCustomization(int id, string name, CustomizationTypes customizationType, int? ownerId, string serializedData)
        {
            ID = id;
            Name = name;
            CustomizationType = customizationType;
            OwnerId = ownerId;
            SerializedData = serializedData;
        }

        protected WcfCustomization()
        {
        }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public CustomizationTypes CustomizationType { get; set; }

        /// <summary>
        /// The employee who made it; null for one shared by all.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? OwnerId { get; set; }

        [DataMember]
        [ExcludeFromStringCleanup]
        public string SerializedData { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ID)} = {ID}; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append($"{nameof(CustomizationType)} = {CustomizationType}; ");
            sb.Append($"{nameof(OwnerId)} = {OwnerId}; ");
            sb.Append("SerializedData = " + SerializedData + "; ");
            return sb.ToString();
        }
    }
}
