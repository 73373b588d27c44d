/*
 * Carries one process history record and writes all of its values, nulls included, as a single log
 * line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
	[Serializable]
	[DataContract]
	public class WcfToolProcessHistory : ILoggable
	{
		[ExcludeFromUpdateTest]
		[DataMember]
		public int Id { get; set; }
		[ExcludeFromUpdateTest]
		[DataMember]
		public int? ToolID { get; set; }
		[ExcludeFromUpdateTest]
		[DataMember]
		public int? PersonalToolID { get; set; }
		[ExcludeFromUpdateTest]
		[DataMember]
		public DateTime StartTime { get; set; }
		[DataMember]
		public DateTime? CompletionTime { get; set; }
		[ExcludeFromUpdateTest]
		[DataMember]
		public int OriginatorID { get; set; }

		public string LogInfo()
		{
			var log = new StringBuilder();
			// Every value is written even when null, which leaves nothing after the equals sign.
			// Entries are joined by ";" with no space, and dates use the current culture's default
			// format.
			log.Append($"{nameof(Id)} = {Id};");
			log.Append($"{nameof(ToolID)} = {ToolID};");
			log.Append($"{nameof(PersonalToolID)} = {PersonalToolID};");
			log.Append($"{nameof(StartTime)} = {StartTime};");
			log.Append($"{nameof(CompletionTime)} = {CompletionTime};");
			log.Append($"{nameof(OriginatorID)} = {OriginatorID};");
			return log.ToString();
		}
	}
}
