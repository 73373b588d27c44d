/*
 * Carries one location across the service boundary: its id, type, activation state, name and
 * optional links to a template and a contact, plus customer id, notes and tag. The public
 * constructor fixes the location type, while the protected one leaves every member at its default.
 * LogInfo writes each stored field as a name = value pair ended by "; ", and a null string or
 * nullable id shows as an empty value.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A row of the Locations table, with its tag and contact from the joined tables.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocation : ILoggable, IScreenObject, I_IdObject, IActiveObject
    {
        /// <summary>
        /// The only public way to create a location, so outside code must choose its LocationType
        /// up front; the property stays settable afterwards.
        /// </summary>
        public WcfLocation(LocationTypes locationType)
        {
            LocationType = locationType;
        }

        protected WcfLocation()
        {
        }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public LocationTypes LocationType { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [IsDbNullable]
        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? TemplateId { get; set; }

        [IsDbNullable]
        [DataMember]
        public string Notes { get; set; }

        [IsDbNullable]
        [DataMember]
        public string Tag { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? ContactId { get; set; }

        /// <summary>
        /// DisplayName just mirrors Name, so a null Name gives a null display name.
        /// </summary>
        public string DisplayName => Name;

        /// <summary>
        /// The root and the administration location hold the tree together and may not be
        /// deactivated.
        /// </summary>
        public bool IsProtectedLocation() => LocationType == LocationTypes.Root || LocationType == LocationTypes.Administration;

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(LocationType)} = {LocationType}; ");
            sb.Append($"{nameof(Deactivated)} = {Deactivated}; ");
            // Null strings are concatenated as empty text, e.g. a location without a tag logs "Tag
            // = ; " rather than throwing.
            sb.Append("CustomerId = " + CustomerId + "; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append($"{nameof(TemplateId)} = {TemplateId}; ");
            sb.Append("Notes = " + Notes + "; ");
            sb.Append("Tag = " + Tag + "; ");
            sb.Append($"{nameof(ContactId)} = {ContactId}; ");
            return sb.ToString();
        }
    }
}
