namespace ToolControlSystem.Wcf
{
    using Common;
    using ToolControlSystem.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Base class for transferred objects that carry user-defined fields; subclasses add their own
    /// log text through AddLogInfo.
    /// </summary>
    [DataContract, Serializable]
    public abstract class AbstractWcfObjectWithUserDefinedFields : NotifyPropertyChangedBase, ILoggable
    {

        /// <summary>
        /// UDFs array index values are mapped via server db columns UDF_IX
        /// to udfKCfgEntity entries for string representations of UDF units, etc.
        /// </summary>
        /// <remarks>If <see cref="UserDefinedFields"/> can not have a set accessor,
        /// then I trust UserDefinedFields to be an array of the correct length.
        /// In other words, server needs to populate this with max count values
        /// in the correct mapping.
        /// </remarks>
        [DataMember]
        [ExcludeFromUpdateTest]
        public object[] UserDefinedFields { get; set; }

        /// <summary>
        /// Flatten list of UserDefinedFields for better display purposes.
        /// </summary>
        /// <remarks>DateTime values show only date (not also time) with ToShortDateString()</remarks>
        [ExcludeFromUpdateTest]
        public List<object> UserDefinedFieldsForDisplay =>
            UserDefinedFields
                .Select(udf => udf is DateTime dtValue ? dtValue.ToShortDateString() : null)
                .Select((dateOrNull, x) => dateOrNull ?? UserDefinedFields[x])
                .ToList();

        /// <summary>
        /// Runs before the user-defined fields are appended, so subclass text always comes first.
        /// </summary>
        protected abstract void AddLogInfo(StringBuilder info);

        public string LogInfo()
        {
            var info = new StringBuilder();
            AddLogInfo(info);

            if (UserDefinedFields != null)
            {
                info.Append("UserDefinedFields = " + string.Join("; ", UserDefinedFields) + "; ");
            }

            return info.ToString();
        }

    }
}
