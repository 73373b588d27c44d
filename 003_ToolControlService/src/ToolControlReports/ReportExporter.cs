using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlReports
{
    /// <summary>
    /// Writes a report's title, subtitles and table to a file as HTML (Html, Inline), tab-separated
    /// text (Txt) or a one-sheet workbook (Xlsx).
    /// </summary>
    public class ReportExporter
    {
        private readonly ReportAttachmentTypes mType;
        private readonly string mTitle;
        private readonly List<string> mSubTitles;
        private readonly List<(string Name, string LocalizedName)> mHeaders;
        private readonly List<string[]> mRows;
        private readonly IProgress<int> mProgress;

        public ReportExporter(ReportAttachmentTypes type, string title, List<string> subTitles,
            List<(string Name, string LocalizedName)> headers, List<string[]> rows, IProgress<int> progress)
        {
            mType = type;
            mTitle = title ?? string.Empty;
            mSubTitles = subTitles ?? new List<string>();
            mHeaders = headers;
            mRows = rows;
            mProgress = progress;
        }

        public void Execute(string filePath, bool openWhenDone)
        {
            var headerNames = mHeaders.Select(h => h.LocalizedName ?? h.Name).ToList();
            var rows = mRows.Select(r => r.Take(headerNames.Count).ToArray()).ToList();
            switch (mType)
            {
                case ReportAttachmentTypes.Txt:
                    var text = new StringBuilder();
                    new[] { mTitle }.Concat(mSubTitles).ToList().ForEach(l => text.AppendLine(l));
                    text.AppendLine();
                    text.AppendLine(string.Join("\t", headerNames));
                    rows.ForEach(r => text.AppendLine(string.Join("\t", r)));
                    File.WriteAllText(filePath, text.ToString(), Encoding.UTF8);
                    break;
                case ReportAttachmentTypes.Xlsx:
                    WriteXlsx(filePath, headerNames, rows);
                    break;
                default:
                    var html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body>");
                    html.Append($"<h1>{WebUtility.HtmlEncode(mTitle)}</h1>");
                    mSubTitles.ForEach(s => html.Append($"<p>{WebUtility.HtmlEncode(s)}</p>"));
                    html.Append("<table border=\"1\"><tr>");
                    headerNames.ForEach(h => html.Append($"<th>{WebUtility.HtmlEncode(h)}</th>"));
                    html.Append("</tr>");
                    rows.ForEach(r => html.Append("<tr>" + string.Concat(r.Select(c => $"<td>{WebUtility.HtmlEncode(c)}</td>")) + "</tr>"));
                    html.Append("</table></body></html>");
                    File.WriteAllText(filePath, html.ToString(), Encoding.UTF8);
                    break;
            }
            mProgress?.Report(100);
            if (openWhenDone)
            {
                Process.Start(filePath);
            }
        }

        private void WriteXlsx(string filePath, List<string> headerNames, List<string[]> rows)
        {
            string Row(IEnumerable<string> cells) =>
                "<row>" + string.Concat(cells.Select(c => $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(c ?? string.Empty)}</t></is></c>")) + "</row>";

            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<sheets><sheet name=\"Report\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(new[] { mTitle }.Concat(mSubTitles).Select(l => Row(new[] { l })))
                    + Row(headerNames) + string.Concat(rows.Select(Row)) + "</sheetData></worksheet>"
            };

            using (var zip = new ZipArchive(File.Create(filePath), ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(part.Value);
                    }
                }
            }
        }
    }
}
