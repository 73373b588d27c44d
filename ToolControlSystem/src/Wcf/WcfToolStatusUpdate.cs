/*
 * Bundles a tool status with the acting employee, a clearing flag and a log reason. The
 * constructor stores the reason enum as its int value.
 */
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
	[DataContract]
	public class WcfToolStatusUpdate : ILoggable
	{
		[DataMember]
		public WcfToolStatus ToolStatus { get; set; }

		[DataMember]
		public int? EmployeeId { get; set; }

		[DataMember]
		public bool Clearing { get; set; }

		[DataMember]
		public int LogReason { get; set; }

		public WcfToolStatusUpdate(WcfToolStatus toolStatus, int? employeeId = null, StatusLogReasons reason = StatusLogReasons.Normal, bool clearing = false)
		{
			ToolStatus = toolStatus;
			EmployeeId = employeeId;
			Clearing = clearing;
			LogReason = (int)reason;
		}

		public string LogInfo()
		{
			var log = new StringBuilder();
			if (ToolStatus != null)
			{
				log.Append(ToolStatus.LogInfo());
			}
			log.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
			log.Append($"{nameof(Clearing)} = {Clearing}; ");
			// The Normal reason is left out. Other reasons print as the enum name, or as the bare
			// number if no defined member matches.
			if (LogReason != (int)StatusLogReasons.Normal)
			{
				log.Append($"{nameof(LogReason)} = {(StatusLogReasons)LogReason}; ");
			}
			return log.ToString();
		}
	}
}
