using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool status type (a row of the StatusTypes table); its Id is the ToolStatuses value.
    /// AndonCustomBehavior is the stored column that holds AndonLightBehavior in its low two bits
    /// and SuppressCustomBehavior in bit 2.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfStatusType : ILoggable, I_IdObject
    {
        private const int ANDON_LIGHT_BEHAVIOR_MASK = 0x3;
        private const int SUPPRESS_CUSTOM_BEHAVIOR_BIT = 0x4;

        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public WcfCustomText NameText { get; set; }

        [DataMember]
        public WcfCustomText AbbrevText { get; set; }

        /// <summary>
        /// The name in the current UI language.
        /// </summary>
        public string DisplayName => NameText?.ToString();

        /// <summary>
        /// Colour as "#RRGGBB".
        /// </summary>
        [DataMember]
        public string Background { get; set; }

        [DataMember]
        public StatusTypeSupportedDevices SupportedDevices { get; set; }

        /// <summary>
        /// A built-in status type, which is kept as it is delivered.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public bool Protected { get; set; }

        [DataMember]
        public StatusTypeBehaviors Behavior { get; set; }

        [DataMember]
        public bool ReturnClearPrompt { get; set; }

        [DataMember]
        public bool BlockSetPresent { get; set; }

        [DataMember]
        public int AndonCustomBehavior { get; set; }

        [DataMember]
        public bool UndefinedState { get; set; }

        /// <summary>
        /// The devices on which a tool with this status may not be issued.
        /// </summary>
        [DataMember]
        public StatusTypeSupportedDevices IssueLockOut { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public StatusTypeAndonCustomBehaviors AndonLightBehavior
        {
            get => (StatusTypeAndonCustomBehaviors)(AndonCustomBehavior & ANDON_LIGHT_BEHAVIOR_MASK);
            set => AndonCustomBehavior = (AndonCustomBehavior & ~ANDON_LIGHT_BEHAVIOR_MASK) | ((int)value & ANDON_LIGHT_BEHAVIOR_MASK);
        }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public bool SuppressCustomBehavior
        {
            get => (AndonCustomBehavior & SUPPRESS_CUSTOM_BEHAVIOR_BIT) != 0;
            set => AndonCustomBehavior = value ? AndonCustomBehavior | SUPPRESS_CUSTOM_BEHAVIOR_BIT : AndonCustomBehavior & ~SUPPRESS_CUSTOM_BEHAVIOR_BIT;
        }

        /// <summary>
        /// Protected status types are managed by the system and cannot be managed out of the box.
        /// </summary>
        public bool AllowsManagedOutOfBoxBehavior() => !Protected;

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            if (NameText != null)
            {
                sb.Append("NameText = " + NameText.LogInfo() + "; ");
            }
            if (AbbrevText != null)
            {
                sb.Append("AbbrevText = " + AbbrevText.LogInfo() + "; ");
            }
            sb.Append("Background = " + Background + "; ");
            sb.Append($"{nameof(SupportedDevices)} = {SupportedDevices}; ");
            sb.Append($"{nameof(Protected)} = {Protected}; ");
            sb.Append($"{nameof(Behavior)} = {Behavior}; ");
            sb.Append($"{nameof(ReturnClearPrompt)} = {ReturnClearPrompt}; ");
            sb.Append($"{nameof(BlockSetPresent)} = {BlockSetPresent}; ");
            sb.Append($"{nameof(AndonCustomBehavior)} = {AndonCustomBehavior}; ");
            sb.Append($"{nameof(UndefinedState)} = {UndefinedState}; ");
            sb.Append($"{nameof(IssueLockOut)} = {IssueLockOut}; ");
            return sb.ToString();
        }
    }
}
