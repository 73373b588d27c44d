/*
 * How a report is attached: inline, or as an Html, Tiff, Txt or Xlsx file.
 */
namespace ToolControlSystem.Enums
{
    public enum ReportAttachmentTypes
    {
        Inline,
        Html,
        Tiff,
        Txt,
        Xlsx
    }
}
