/*
 * Exports already computed report rows to a file, either as a minimal Office Open XML workbook
 * built by hand as a zip of XML parts, or as UTF-8 tab-separated text. The constructor only stores
 * its inputs, turning a null title or subtitle list into empty ones. Execute does all the work in
 * one call: it trims rows to the header count, writes the file, reports 100 to the progress sink
 * and can start the file afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlReports
{
    /// <summary>
    /// Writes a report's title, subtitles and table to a file: a one-sheet workbook for Xlsx,
    /// tab-separated text for the other types (whose files GetDefaultExtension names .txt).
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
            // Column captions use LocalizedName and fall back to Name when it is null.
            var headerNames = mHeaders.Select(h => h.LocalizedName ?? h.Name).ToList();
            // Cells beyond the header count are dropped, so a row of 5 values under 3 headers
            // exports only its first 3. Shorter rows are kept as they are.
            var rows = mRows.Select(r => r.Take(headerNames.Count).ToArray()).ToList();
            if (mType == ReportAttachmentTypes.Xlsx)
            {
                WriteXlsx(filePath, headerNames, rows);
            }
            else
            {
                var text = new StringBuilder();
                // The text layout is the title and each subtitle on its own line, a blank line,
                // the tab-joined header line, then one tab-joined line per row.
                new[] { mTitle }.Concat(mSubTitles).ToList().ForEach(l => text.AppendLine(l));
                text.AppendLine();
                text.AppendLine(string.Join("\t", headerNames));
                rows.ForEach(r => text.AppendLine(string.Join("\t", r)));
                File.WriteAllText(filePath, text.ToString(), Encoding.UTF8);
            }
            mProgress?.Report(100);
            if (openWhenDone)
            {
                Process.Start(filePath);
            }
        }

        /// <summary>
        /// The sheet rows are the title, each subtitle, the header row, then the data rows. The
        /// cells carry no references, so each row fills from column A.
        /// </summary>
        private void WriteXlsx(string filePath, List<string> headerNames, List<string[]> rows)
        {
            // Every cell is an inline string, so numbers and dates land in the sheet as text.
            // SecurityElement.Escape replaces XML special characters, and null cells become empty.
            string Row(IEnumerable<string> cells) =>
                "<row>" + string.Concat(cells.Select(c => $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(c ?? string.Empty)}</t></is></c>")) + "</row>";

            // The five parts form the minimal package: the content types, the package relationship
            // to the workbook, the workbook with one sheet named Report, its relationship to the
            // sheet, and the sheet data. rId1 ties the workbook's sheet entry to the worksheet
            // part, so renaming a part means changing its key, its Override and every Target that
            // points at it.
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

            // File.Create replaces any existing file, and the archive closes the file stream when
            // it is disposed.
            using (var zip = new ZipArchive(File.Create(filePath), ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                {
                    // UTF8Encoding(false) writes no byte order mark ahead of the XML declaration.
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(part.Value);
                    }
                }
            }
        }
    }
}
