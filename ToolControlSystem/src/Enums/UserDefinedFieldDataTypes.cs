/*
 * Data types of a user-defined field; the later names are aliases, so DATE and ShortDate both
 * parse to DateTime, and TEXT to String.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum UserDefinedFieldDataTypes
    {
        BooleanYesNo,
        DateTime,
        Decimal,
        Integer,
        String,

        BOOL = BooleanYesNo,
        YES_NO = BooleanYesNo,
        DATE = DateTime,
        ShortDate = DateTime,
        DECIMAL = Decimal,
        INTEGER = Integer,
        STRING = String,
        TEXT = String
    }
}
