/*
 * Maps an attachment type to a file extension: Xlsx gets .xlsx, while Html, Txt, Tiff and Inline
 * get .txt. Any other value, including ones added to the enum later, falls to .pdf.
 */
namespace ToolControlSystem.Enums
{
    public static class ReportAttachmentTypesExtensions
    {
        public static string GetDefaultExtension(this ReportAttachmentTypes type) => type switch
        {
            ReportAttachmentTypes.Xlsx => ".xlsx",
            ReportAttachmentTypes.Html or
                ReportAttachmentTypes.Txt or
                ReportAttachmentTypes.Tiff or
                ReportAttachmentTypes.Inline => ".txt",
            _ => ".pdf"
        };
    }
}
