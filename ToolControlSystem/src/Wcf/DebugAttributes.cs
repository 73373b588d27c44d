using System;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Indicates that the property or field can be null (even if the property or field is not
    /// nullable).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class IsDbNullable : Attribute
    {
    }

    /// <summary>
    /// Indicates that the property or field should not be updated in test functions for data type updates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ExcludeFromUpdateTest : Attribute
    {
    }

    /// <summary>
    /// Indicates that the property or field should be excluded from the comparisons in the Matching tests for
    /// data rendering.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ExcludeFromMatchTest : Attribute
    {
    }

    /// <summary>
    /// Marker attribute with no members; it only has an effect where code reads it by reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class IsDbForeignKey : Attribute
    {
    }

    /// <summary>
    /// Marker for properties that the string cleanup step must skip; like the other markers here,
    /// it only has an effect where code reads it by reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ExcludeFromStringCleanup : Attribute
    {
    }
}
