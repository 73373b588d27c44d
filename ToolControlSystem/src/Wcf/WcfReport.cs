using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Client representation of the Report table (custom reports defined for a certain type of machine).
    /// </summary>
    [Serializable, DataContract]
    public class WcfReport : ILoggable
    {
        /// <summary>
        /// The primary key to the Reports table.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// The human-consumable name of the Report as it is displayed on the visibility machine.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The human-consumable explanation of what the report contains and is intended for.
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// The Type of report, which tells the system what components of the application the report is designed for 
        /// and what machine types can generate the report.
        /// </summary>
        [DataMember]
        public ReportTypes ReportType { get; set; }

        /// <summary>
        /// A foreign key pointer to the Employees table for the employee record that created the report.
        /// </summary>
        [DataMember]
        public int? Owner { get; set; }

        /// <summary>
        /// The entire data block of the report, which includes the values of variables, layout of the report, etc.
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// True if this Report is to be deleted, false to create or modify it.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// Full constructor.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="reportType"></param>
        /// <param name="owner"></param>
        /// <param name="data"></param>
        /// <param name="delete"></param>
        public WcfReport(int id, string name, string description, ReportTypes reportType, int? owner, string data, bool delete)
        {
            // Delete is assigned here as well, so a single constructor can build both delete
            // requests and create or update requests.
            Id = id;
            Name = name;
            Description = description;
            ReportType = reportType;
            Owner = owner;
            Data = data;
            Delete = delete;
        }

        /// <summary>
        /// For DataContract serialization.
        /// </summary>
        private WcfReport() { }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            var info = new StringBuilder();
            info.Append($"{nameof(Id)} = {Id}; ");
            info.Append($"{nameof(Name)} = {Name}; ");
            info.Append($"{nameof(Description)} = {Description}; ");
            info.Append($"{nameof(ReportType)} = {ReportType}; ");
            info.Append($"{nameof(Owner)} = {Owner}; ");
            // Only the length of Data is logged, since the block holds the whole report layout.
            if (Data != null) info.Append($"{nameof(Data)} Length = {Data.Length}; ");
            info.Append($"{nameof(Delete)} = {Delete}; ");
            return info.ToString();
        }
    }
}
