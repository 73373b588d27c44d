/*
 * Links an owner id to a customization id and type, serializable both for WCF and by the
 * BinaryFormatter, with a one-line log form.
 */
using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// An employee or location (the owner) that has a customization as its default for the
    /// customization's type.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomizationRelation : ILoggable
    {
        /// <summary>
        /// The only constructor, so every instance is created with all three values set.
        /// </summary>
        public WcfCustomizationRelation(int ownerId, int customizationId, CustomizationTypes customizationType)
        {
            OwnerId = ownerId;
            CustomizationId = customizationId;
            CustomizationType = customizationType;
        }

        [DataMember]
        public int OwnerId { get; set; }

        [DataMember]
        public int CustomizationId { get; set; }

        [DataMember]
        public CustomizationTypes CustomizationType { get; set; }

        public string LogInfo()
        {
            // Logs all three members on one line.
            return $"{nameof(OwnerId)} = {OwnerId}; {nameof(CustomizationId)} = {CustomizationId}; {nameof(CustomizationType)} = {CustomizationType}; ";
        }
    }
}
