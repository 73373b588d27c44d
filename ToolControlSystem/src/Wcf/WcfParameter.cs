using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Client representation of the Parameter table (name-value pairs of
    /// basically arbitrary configurable settings).
    /// </summary>
    [Serializable, DataContract]
    public class WcfParameter : ILoggable
    {
        /// <summary>
        /// The private constructor is for the serializer only; code must go through a constructor
        /// that sets Name.
        /// </summary>
        private WcfParameter() { } // must provide either name or enum value

        /// <summary>
        /// For creating a parameter for a device (visibility machine, logistics system).
        /// </summary>
        /// <param name="paramName">The param to update.</param>
        /// <param name="valueText">Any text string (up to nvarchar(max); null is acceptable).</param>
        /// <param name="valueDateTime">Any DateTime (null is acceptable).</param>
        /// <param name="valueLong">Any integer (including long, int, and short) value (null is acceptable).</param>
        /// <param name="valueDouble">Any floating point value including Decimal (null is acceptable).</param>
        /// <param name="valueBoolean">True or False value (null is acceptable).</param>
        public WcfParameter(ParameterNamesDevice paramName, string valueText = null, DateTime? valueDateTime = null,
            int? valueLong = null, double? valueDouble = null, bool? valueBoolean = null)
            : this(paramName.ToString(), valueText, valueDateTime, valueLong,
                  valueDouble, valueBoolean)
        {
        }

        /// <summary>
        /// For creating a parameter for the back end service corresponding to the tool control system.
        /// </summary>
        /// <param name="paramName">The param to update.</param>
        /// <param name="valueText">Any text string (up to nvarchar(max); null is acceptable).</param>
        /// <param name="valueDateTime">Any DateTime (null is acceptable).</param>
        /// <param name="valueLong">Any integer (including long, int, and short) value (null is acceptable).</param>
        /// <param name="valueDouble">Any floating point value including Decimal (null is acceptable).</param>
        /// <param name="valueBoolean">True or False value (null is acceptable).</param>
        public WcfParameter(ParameterNamesService paramName, string valueText = null, DateTime? valueDateTime = null, 
            int? valueLong = null, double? valueDouble = null, bool? valueBoolean = null)
            : this(paramName.ToString(), valueText, valueDateTime, valueLong,
                  valueDouble, valueBoolean)
        {
        }

        /// <summary>
        /// Creates a parameter by name; the caller specifies which value fields to fill.
        /// </summary>
        /// <param name="name">Common name of the parameter.</param>
        /// <param name="valueText">Any text string (null is acceptable).</param>
        /// <param name="valueDateTime">Any DateTime (null is acceptable).</param>
        /// <param name="valueLong">Any integer value (null is acceptable).</param>
        /// <param name="valueDouble">Any floating point value (null is acceptable).</param>
        /// <param name="valueBoolean">True or False value (null is acceptable).</param>
        public WcfParameter(string name, string valueText = null, DateTime? valueDateTime = null, 
            int? valueLong = null, double? valueDouble = null, bool? valueBoolean = null)
        {
            // The value fields are not exclusive; each one that is passed in is stored, and the
            // others stay null.
            Name = name;
            ValueText = valueText;
            ValueDateTime = valueDateTime;
            ValueLong = valueLong;
            ValueDouble = valueDouble;
            ValueBoolean = valueBoolean;
        }

        /// <summary>
        /// Name of the parameter. 
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Used to store values that are string-like.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public string ValueText { get; set; }

        /// <summary>
        /// Parameter value kept as a date and time; null when the parameter holds no value of this
        /// kind.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public DateTime? ValueDateTime { get; set; }

        /// <summary>
        /// Despite the name this is an int, so values outside the Int32 range cannot be carried,
        /// even though the constructors describe it as taking long.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public int? ValueLong { get; set; }

        /// <summary>
        /// Parameter value kept as a double; decimals passed in are converted to double and may
        /// lose precision.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public double? ValueDouble { get; set; }

        /// <summary>
        /// Parameter value kept as a boolean; null means not set, which is different from false.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public bool? ValueBoolean { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            var info = new StringBuilder();
            info.Append($"{nameof(Name)} = {Name}; ");
            // Only the values that are set get logged, so the log line shows which kind of value
            // the parameter holds.
            if (ValueText != null) info.Append($"{nameof(ValueText)} = {ValueText}; ");
            if (ValueDateTime != null) info.Append($"{nameof(ValueDateTime)} = {ValueDateTime.Value}; ");
            if (ValueLong != null) info.Append($"{nameof(ValueLong)} = {ValueLong}; ");
            if (ValueDouble != null) info.Append($"{nameof(ValueDouble)} = {ValueDouble}; ");
            if (ValueBoolean != null) info.Append($"{nameof(ValueBoolean)} = {ValueBoolean}; ");
            return info.ToString();
        }
    }
}
