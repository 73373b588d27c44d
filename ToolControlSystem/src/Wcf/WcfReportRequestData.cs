using System;
using System.Data.Common;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Carries report generation settings from the client to the report generator.
    /// </summary>
    [Serializable, DataContract]
    public class WcfReportRequestData
    {
        /// <summary>
        /// Constructor for a ReportRequestData.
        /// </summary>
        /// <param name="reportType">Identifies the type of report that is being generated.</param>
        /// <param name="dbConnectionString">Connection string for the database the report is generated from.</param>
        /// <param name="culture">Describes the language, local variants, date formats, currency conventions, etc., to be used for the report.</param>
        /// <param name="timeZoneString">Represents the time zone used to display tool going/returning.</param>
        /// <param name="currentLocationId">For ToolActivity reports, provides the ID of the pertinent location (default 0). Ignored for other report types.</param>
        /// <param name="reportXmlString">Client side report layout in XML string format.</param>
        /// <param name="reportId">The ID number of the database entry for the report (not the name).</param>
        /// <param name="supportHotLinks">Whether hot links are supported.</param>
        public WcfReportRequestData(ReportTypes reportType, DbConnectionStringBuilder dbConnectionString,
            string culture, string timeZoneString, int currentLocationId, string reportXmlString, long reportId,
            bool supportHotLinks = false)
        {
            ReportType = reportType;
            // Not a DataMember, so it is null on the receiving side.
            DbConnectionString = dbConnectionString;
            Culture = culture;
            TimeZoneString = timeZoneString;
            CurrentLocationId = currentLocationId;
            ReportXmlString = reportXmlString;
            ReportId = reportId;
            // This comes from the UI culture of the constructing thread, not from the culture
            // parameter, so the two can disagree.
            TwoLetterLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            SupportHotLinks = supportHotLinks;
        }

        /// <summary>
        /// Connection string for the database the report is generated from.
        /// It is not a DataMember and so is not transmitted across WCF connections.
        /// </summary>
        public DbConnectionStringBuilder DbConnectionString { get; set; }

        /// <summary>
        /// Identifies the type of report that is to be generated.
        /// </summary>
        [DataMember]
        public ReportTypes ReportType { get; set; }

        /// <summary>
        /// For localization of reports - CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
        /// </summary>
        [DataMember]
        public string TwoLetterLanguage { get; set; }

        /// <summary>
        /// For localization of reports.
        /// </summary>
        [DataMember]
        public string Culture { get; set; }

        /// <summary>
        /// For calculating the Tool Return in the Activity Report.
        /// </summary>
        [DataMember]
        public string TimeZoneString { get; set; }

        /// <summary>
        /// For ToolActivity reports, provides the ID of the pertinent location (default 0).
        /// </summary>
        [DataMember]
        public int CurrentLocationId { get; set; }

        /// <summary>
        /// Client side report layout in XML string format.
        /// </summary>
        [DataMember]
        public string ReportXmlString { get; set; }

        /// <summary>
        /// The ID number of the database entry for the report (not the name).
        /// </summary>
        [DataMember]
        public long ReportId { get; set; }

        /// <summary>
        /// Field that indicates whether hot links are supported. Depends on the caller whether it actually gets used for
        /// the report being generated.
        /// </summary>
        [DataMember]
        public bool SupportHotLinks { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo(bool verboseMode = false)
        {
            var info = new StringBuilder();
            info.Append($"{nameof(ReportId)} = {ReportId}; ");
            info.Append($"{nameof(ReportType)} = {ReportType}; ");
            info.Append($"{nameof(CurrentLocationId)} = {CurrentLocationId}; ");
            info.Append($"{nameof(TwoLetterLanguage)} = {TwoLetterLanguage}; ");
            info.Append($"{nameof(Culture)} = {Culture}; ");
            info.Append($"{nameof(TimeZoneString)} = {TimeZoneString}; ");
            info.Append($"{nameof(SupportHotLinks)} = {SupportHotLinks}; ");
            if (verboseMode)
            {
                // The XML layout can be large, so it is written only in verbose mode, on a new
                // line.
                info.Append($"\n{nameof(ReportXmlString)} = {ReportXmlString}; ");
            }
            return info.ToString();
        }
    }
}
