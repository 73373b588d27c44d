using System;

namespace Common
{
    /// <summary>
    /// Names the resource class and the converter that localize an enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false)]
    public class Localized : Attribute
    {
        public Localized(Type resourceType, Type converterType)
        {
            ResourceType = resourceType;
            ConverterType = converterType;
        }

        public Type ResourceType { get; }

        public Type ConverterType { get; }
    }
}
