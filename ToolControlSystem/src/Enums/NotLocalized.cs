/*
 * Marker attribute for fields, at most one per field, carrying no data.
 */
using System;

namespace ToolControlSystem.Enums
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class NotLocalized : Attribute
    {
        public NotLocalized()
        {
        }
    }
}
