using System.Linq;
using System.Reflection;

namespace Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Trims leading and trailing white space.
        /// </summary>
        public static string CleanUpString(this string value)
        {
            return value.Trim();
        }

        /// <summary>
        /// The text as the details of a ConditionInfo without a condition (Unknown), which a
        /// pre-check counts as passed.
        /// </summary>
        public static ToolControlSystem.ConditionInfo StringBuilderToConditionInfo(this string text)
        {
            return new ToolControlSystem.ConditionInfo { Details = text };
        }

        /// <summary>
        /// Cleans every public readable and writable string property of item in place; nested
        /// objects are left alone.
        /// </summary>
        public static void CleanUpStringProperties(this object item)
        {
            var properties = item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0);
            foreach (var property in properties)
            {
                var value = (string)property.GetValue(item);
                if (value != null)
                {
                    property.SetValue(item, value.CleanUpString());
                }
            }
        }
    }
}
