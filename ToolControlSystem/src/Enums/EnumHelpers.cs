/*
 * Reflection helpers over enum values: one drops members marked Obsolete, one runs an action on
 * each value, and one collects the values a predicate accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlSystem.Enums
{
    public static class EnumHelpers
    {
        public static Array GetNonObsoleteValues(Type enumType)
        {
            List<object> objects = new();
            foreach (Enum val in Enum.GetValues(enumType))
            {
                // Looks up the field by the value's name and keeps the value unless
                // ObsoleteAttribute is declared on that field; the result is an object array, not
                // a typed enum array.
                if (!(enumType.GetField(val.ToString()).IsDefined(typeof(ObsoleteAttribute), false)))
                {
                    objects.Add(val);
                }
            }
            return objects.ToArray();
        }

        public static void DoForAll<T>(Action<T> theAction, List<T> excludedValues = null)
            where T : Enum
        {
            foreach (T val in Enum.GetValues(typeof(T)))
            {
                // A null exclusion list makes the comparison null, which is not true, so every
                // value runs.
                if (excludedValues?.Contains(val) != true)
                {
                    theAction(val);
                }
            }
        }
        public static List<T> ValuesWhereTrue<T>(Func<T, bool> isTrue)
            where T : Enum =>  Enum.GetValues(typeof(T)).Cast<T>().Where( ts => isTrue(ts) ).ToList();
    }
}
