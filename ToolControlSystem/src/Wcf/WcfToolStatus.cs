/*
 * Carries one status applied to a tool, with optional extra data kept as compact JSON in
 * DataSerialized. The second constructor turns a typed ToolStatusData into that JSON. The Data
 * property parses it back lazily and caches the result. ToolStatusData uses short JSON keys and
 * omits null values.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
	[Serializable]
	[DataContract]
	public class WcfToolStatus : ILoggable
	{
		/// <summary>
		/// Cache for Data. It is excluded from binary serialization, so a copy rebuilds it from
		/// DataSerialized on first read.
		/// </summary>
		[NonSerialized] private ToolStatusData mData;

		public WcfToolStatus(int toolId
			, int statusId
			, DateTime dateApplied
			, int? info = null
			, int? employeeId = null
			, string dataSerialized = null)
		{
			ToolID = toolId;
			StatusID = statusId;
			DateApplied = dateApplied;
			Info = info;
			EmployeeID = employeeId;
			DataSerialized = dataSerialized;
		}

		public WcfToolStatus(int toolId
			, int statusId
			, DateTime dateApplied
			, ToolStatusData data
			, int? info
			, int? employeeId)
			: this(toolId, statusId, dateApplied, info, employeeId, SerializeToolStatusData(data))
		{
		}

		protected WcfToolStatus()
		{
		}

		[ExcludeFromUpdateTest]
		[DataMember]
		public int ToolID { get; set; }

		[ExcludeFromUpdateTest]
		[DataMember]
		public int StatusID { get; set; }

		[DataMember]
		public int? Info { get; set; }

		[IsDbNullable]
		[DataMember]
		public int? EmployeeID { get; set; }

		[ExcludeFromMatchTest]
		[DataMember]
		public DateTime DateApplied { get; set; }

		[IsDbNullable]
		[DataMember]
		[ExcludeFromStringCleanup]
		public string DataSerialized { get; set; }

		/// <summary>
		/// A null data object serializes to the JSON text null, which parses back to null.
		/// </summary>
		public static string SerializeToolStatusData (ToolStatusData data) => JsonConvert.SerializeObject(data, Formatting.None);

		public string LogInfo()
		{
			var log = new StringBuilder();
			log.Append($"{nameof(ToolID)} = {ToolID}; ");
			log.Append($"{nameof(StatusID)} = {StatusID}; ");
			if (Info != null)
			{
				log.Append($"{nameof(Info)} = {Info.Value}; ");
			}
			// EmployeeID is written even when null, while Info is skipped when null.
			log.Append($"{nameof(EmployeeID)} = {EmployeeID}; ");
			log.Append($"{nameof(DateApplied)} = {DateApplied}; ");
			log.Append("DataSerialized = " + DataSerialized + "; ");
			return log.ToString();
		}

		[ExcludeFromUpdateTest]
		[ExcludeFromMatchTest]
		public ToolStatusData Data
		{
			get
			{
				// The cache is filled once and then kept, so assigning DataSerialized after a
				// successful read does not change what Data returns. While DataSerialized is null,
				// Data stays null.
				if (mData == null && DataSerialized != null)
				{
					mData = DeserializeToolStatusData(DataSerialized);
				}
				return mData;
			}
		}

		public static ToolStatusData DeserializeToolStatusData(string serialized) => JsonConvert.DeserializeObject<ToolStatusData>(serialized);

	}

	public class ToolStatusData : ILoggable
	{
		/// <summary>
		/// With only UserNotes set to "x", the JSON is {"UN":"x"}.
		/// </summary>
		[JsonProperty("E", NullValueHandling = NullValueHandling.Ignore)]
		public int? ExpiresAfterMinutes { get; set; }

		[JsonProperty("SN", NullValueHandling = NullValueHandling.Ignore)]
		public string SystemNotes { get; set; }

		[JsonProperty("UN", NullValueHandling = NullValueHandling.Ignore)]
		public string UserNotes { get; set; }

		[JsonIgnore]
		public string Notes => string.Join(Environment.NewLine, new []{ SystemNotes, UserNotes }.Where(n => !string.IsNullOrWhiteSpace(n)));

		public string LogInfo()
		{
			var log = new StringBuilder();
			if (ExpiresAfterMinutes != null)
			{
				log.Append($"{nameof(ExpiresAfterMinutes)} = {ExpiresAfterMinutes}; ");
			}
			log.Append("SystemNotes = " + SystemNotes + "; ");
			log.Append("UserNotes = " + UserNotes + "; ");
			return log.ToString();
		}
	}
}
