/*
 * Pairs an integer id with a display name, with equality and hashing based on the id alone, and
 * can build such pairs from every value of an enum.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.DisplayClasses
{
    public class NameId : IScreenObject, I_IdObject
    {
        public NameId(int id, string name)
        {
            DisplayName = name;
            Id = id;
        }

        #region Implementation of DisplayName

        public string DisplayName { get; }

        #endregion Implementation of DisplayName

        #region Implementation of Id

        public int Id { get; }

        #endregion Implementation of Id

        /// <summary>
        /// Two instances with the same id are equal even if their names differ; null or any other
        /// type is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as NameId;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public override string ToString() => DisplayName;

        /// <summary>
        /// Each value of T becomes an id taken from its integer value and a name from T's type
        /// converter in the current UI culture. T must be an enum with an int underlying type,
        /// since each boxed value is unboxed straight to int.
        /// </summary>
        public static List<NameId> ConvertEnumeration<T>()
        {
            var result = new List<NameId>();
            var converter = TypeDescriptor.GetConverter(typeof(T));
            foreach (var item in System.Enum.GetValues(typeof(T)))
            {
                result.Add(new NameId((int)item, converter.ConvertToString(null, CultureInfo.CurrentUICulture, item)));
            }
            return result;
        }
    }
}
