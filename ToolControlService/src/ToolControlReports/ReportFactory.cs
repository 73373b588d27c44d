/*
 * Maps a request to its report class, runs the shared path from request to rows, and wraps
 * exporter construction. Only ToolActivity is mapped; any other ReportTypes value throws
 * NotSupportedException naming that value.
 */
using System;
using System.Collections.Generic;
using ToolControlReports.Nodes;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    public static class ReportFactory
    {
        public static AbstractReport CreateReport(WcfReportRequestData request, ReportTreeNode layout)
        {
            switch (request.ReportType)
            {
                case ReportTypes.ToolActivity:
                    return new ToolActivityReport(request, layout);
                default:
                    throw new NotSupportedException($"{nameof(ReportTypes)}.{request.ReportType}");
            }
        }

        /// <summary>
        /// Rows of the requested report; a null layout is read from the request's XML and null
        /// headers are the report's visible columns.
        /// </summary>
        public static List<string[]> GetReportData(WcfReportRequestData request, ReportTreeNode layout, List<ReportHeader> headers)
        {
            // An explicit layout takes precedence over the one stored in ReportXmlString. Blank
            // XML gives a null layout, which ToolActivityReport replaces with its default columns.
            var report = CreateReport(request, layout ?? AbstractReport.DataContractDeserializeReportNodes(request.ReportXmlString));
            // Passing false leaves hidden layout columns out of the default headers, and the
            // hidden count is discarded.
            return report.GetReportData(headers ?? report.GetReportHeaders(request.SupportHotLinks, false, out _), request);
        }

        public static ReportExporter ExporterFactory(ReportAttachmentTypes type, string title, List<string> subTitles,
            List<(string Name, string LocalizedName)> headers, List<string[]> rows, IProgress<int> progress)
        {
            return new ReportExporter(type, title, subTitles, headers, rows, progress);
        }
    }
}
