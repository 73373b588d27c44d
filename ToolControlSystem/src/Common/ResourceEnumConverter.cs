using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Common
{
    /// <summary>
    /// Enum converter that shows each value as the resource string "&lt;EnumName&gt;_&lt;Member&gt;";
    /// values without such a string convert as a plain EnumConverter does.
    /// </summary>
    public class ResourceEnumConverter : EnumConverter
    {
        private readonly ResourceManager mResourceManager;

        public ResourceEnumConverter(Type type, ResourceManager resourceManager)
            : base(type)
        {
            mResourceManager = resourceManager;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
            {
                // Aliased members share a value, so each of their names is tried.
                foreach (var field in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (value.Equals(field.GetValue(null)))
                    {
                        var text = mResourceManager.GetString($"{EnumType.Name}_{field.Name}", culture ?? CultureInfo.CurrentUICulture);
                        if (text != null)
                        {
                            return text;
                        }
                    }
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
