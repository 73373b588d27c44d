using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using ToolControlReports.Nodes;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    /// <summary>
    /// A report built from a request and an optional custom layout; without a layout the report's
    /// standard columns are used.
    /// </summary>
    public abstract class AbstractReport
    {
        protected AbstractReport(WcfReportRequestData request, ReportTreeNode layout)
        {
            Request = request;
            Layout = layout;
        }

        protected WcfReportRequestData Request { get; }

        protected ReportTreeNode Layout { get; }

        public abstract string Name { get; }

        /// <summary>
        /// The report's columns. Hidden layout columns come only with includeHiddenColumns (marked
        /// ReportHideColumn); their number is given back either way.
        /// </summary>
        public abstract List<ReportHeader> GetReportHeaders(bool supportHotLinks, bool includeHiddenColumns, out int hiddenColumnCount);

        /// <summary>
        /// One string per header for each row, in the order of the headers.
        /// </summary>
        public abstract List<string[]> GetReportData(List<ReportHeader> headers, WcfReportRequestData request);

        public static ReportTreeNode DataContractDeserializeReportNodes(string reportXml)
        {
            if (string.IsNullOrWhiteSpace(reportXml))
            {
                return null;
            }
            using (var reader = XmlReader.Create(new StringReader(reportXml)))
            {
                return (ReportTreeNode)new DataContractSerializer(typeof(ReportTreeNode)).ReadObject(reader);
            }
        }
    }
}
