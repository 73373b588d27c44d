using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlSystem
{
    /// <summary>
    /// This class holds the field-level information concerning violations of client-side validation
    /// constraints.
    /// Because this is a component of an Exception class, this needs to be strongly serializable.
    /// </summary>
    [DataContract]
    public class ValidationError
    {
        /// <summary>
        /// Parameterless constructor kept private for DataContract deserialization only; callers
        /// must use one of the typed constructors.
        /// </summary>
        private ValidationError()
        {
        }

        /// <summary>
        /// Creates a ValidationError instance for the error types other than NotUnique.
        /// </summary>
        /// <param name="itemId">The primary key of the object on which the validation error was discovered.</param>
        /// <param name="type">The <see cref="ValidationErrorTypes"/> that was encountered.</param>
        /// <param name="field">The <see cref="FieldTypes"/> that was encountered.</param>
        /// <param name="violationValue">The value in the violated field.</param>
        /// <param name="details"> Additional details for the error. Null if none passed in.</param>
        public ValidationError(int itemId, ValidationErrorTypes type, FieldTypes field = FieldTypes.None, string violationValue = null, string details = null)
        {
            // UniqueOwnerId is not set here, so it stays 0 rather than the -1 described on the
            // property.
            this.ItemId = itemId;
            this.Type = type;
            this.Field = field;
            this.Details = details;
            this.ViolationValue = violationValue;
        }

        /// <summary>
        /// Creates a ValidationError instance of type NotUnique for user-defined fields.
        /// </summary>
        /// <param name="itemId">The primary key of the object on which the validation error was discovered.</param>
        /// <param name="field">The <see cref="FieldTypes"/> that was encountered.</param>
        /// <param name="uniqueOwnerId">The primary key of the object that owns this unique value.</param>
        /// <param name="violationValue">The value in the violated field.</param>
        /// <param name="details"> Additional details for the error. Null if none passed in.</param>
        public ValidationError(int itemId, FieldTypes field, int uniqueOwnerId, string violationValue, string details = null)
        {
            this.ItemId = itemId;
            this.Type = ValidationErrorTypes.NotUnique;
            this.Field = field;
            this.UniqueOwnerId = uniqueOwnerId;
            this.ViolationValue = violationValue;
            this.Details = details;
        }

        /// <summary>
        ///  Constructor for Tag collision
        /// </summary>
        /// <param name="itemId">The primary key of the object on which the validation error was discovered.</param>
        /// <param name="collisionType">Collision details <see cref="TagCollisionTypes"/></param>
        /// <param name="uniqueOwnerId">The tag serial number that collided </param>
        /// <param name="violationValue">The value in the violated field.</param>
        public ValidationError(int itemId, TagCollisionTypes collisionType, int uniqueOwnerId, string violationValue)
        {
            this.ItemId = itemId;
            // A tag collision is stored as NotUnique on the Tag field; IsTagCollision identifies
            // this case from those two values alone.
            this.Type = ValidationErrorTypes.NotUnique;
            this.Field = FieldTypes.Tag;
            this.TagCollisionType = collisionType;
            this.UniqueOwnerId = uniqueOwnerId;
            this.ViolationValue = violationValue;
        }

        #region Properties

        /// <summary>
        /// Gets the <see cref="ValidationErrorTypes"/> that was encountered on this field.
        /// </summary>
        [DataMember]
        public ValidationErrorTypes Type { get; set; }

        /// <summary>
        /// Gets the <see cref="FieldTypes"/> that was encountered as an error.
        /// </summary>
        [DataMember]
        public FieldTypes Field { get; set; }

        /// <summary>
        /// Gets the Details with some additional info for the error.
        /// This should not be used for error handling. The correct thing is to modify the Validator to produce different errors
        /// using it when a Custom validation error is encountered.
        /// </summary>
        [DataMember]
        public string Details { get; set; }

        /// <summary>
        /// Gets the primary key of the object on which the validation error was discovered. 
        /// </summary>
        [DataMember]
        public int ItemId { get; set; }

        /// <summary>
        /// Gets the primary key of the object owning this unique value. Applies only to the case of <see cref="Field"/> holding
        /// user-defined fields.
        /// Otherwise -1.
        /// </summary>
        [DataMember]
        public int UniqueOwnerId { get; set; }

        /// <summary>
        /// Gets the value that was violated.
        /// </summary>
        [DataMember]
        public string ViolationValue { get; set; }

        [DataMember]
        public TagCollisionTypes TagCollisionType { get; set; }

        /// <summary>
        /// True for any NotUnique error on the Tag field, including one built by the
        /// user-defined-field constructor with Field set to Tag.
        /// </summary>
        private bool IsTagCollision { get { return this.Type == ValidationErrorTypes.NotUnique && this.Field == FieldTypes.Tag; } }

        #endregion Properties

        /// <summary>
        /// Returns a string of all the values that were set in this exception.
        /// </summary>
        /// <returns>The search info.</returns>
        public string LogInfo()
        {
            var collisionLogInfo = new List<string>();
            // A tag collision matches both checks, so both its collision type and its owner are
            // logged.
            if (this.IsTagCollision) { collisionLogInfo.Add($"tagCollision={this.TagCollisionType}"); }
            if (this.Type == ValidationErrorTypes.NotUnique) { collisionLogInfo.Add($"owner={this.UniqueOwnerId}"); }
            var collisionInfo = string.Join(" ", collisionLogInfo);

            // Empty parts leave doubled spaces, for example "ItemId=5 Required Name   value x"
            // when there is no collision info and no details.
            return string.Format("{0}={1} {2} {3} {4} {5} value {6}",
                nameof(this.ItemId), this.ItemId, this.Type, this.Field, collisionInfo, this.Details, this.ViolationValue);
        }

        public string GetNotUniqueInfoString()
        {
            // Returns, for example, "(Serial=42)" for a tag collision or "(42)" for any other
            // NotUnique error, and an empty string otherwise.
            if (this.IsTagCollision) { return $"({this.TagCollisionType}={this.UniqueOwnerId})"; }
            if (this.Type == ValidationErrorTypes.NotUnique) { return $"({this.UniqueOwnerId})"; }
            return string.Empty;
        }

        public string ToDisplayString()
        {
            // The trailing code has the form field/type/item as numbers, for example (3/1/17), so
            // the error can be identified without the localized names.
            return $"{TypeDescriptor.GetConverter(typeof(FieldTypes)).ConvertToString(Field)} ({ViolationValue}): " +
                   $"{TypeDescriptor.GetConverter(typeof(ValidationErrorTypes)).ConvertToString(Type)}{GetNotUniqueInfoString()}\n" +
                   $"{(string.IsNullOrEmpty(Details) ? string.Empty : "   " + Details + "\n")}" +
                   $"   {LocalizedText.GUIStrings.ErrorCode} ({(int)Field}/{(int)Type}/{ItemId})";
        }

        public string ToShortString()
        {
            return $"F={Field};T={Type};V={ViolationValue};I={ItemId}";
        }

        public string TypeAndValueOnlyString()
        {
            return TypeDescriptor.GetConverter(typeof(ValidationErrorTypes)).ConvertToString(Type) + ": " + ViolationValue;
        }
    }
}
