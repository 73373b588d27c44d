/*
 * Only Inline gets a localized display string; every other attachment type shows its raw enum
 * name.
 */
using ToolControlSystem.LocalizedText;

namespace ToolControlSystem.Enums
{
    public static class ReportAttachmentLocalizer
    {
        public static string GetLocalized(this ReportAttachmentTypes type) => type switch
        {
            ReportAttachmentTypes.Inline => GUIStrings.Inline,
            _ => type.ToString()
        };
    }
}
