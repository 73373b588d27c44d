/*
 * Describes a responsibility change for a list of tools in one of two shapes, chosen by
 * constructor. One is a release to an admin location for a transferring employee; the other is a
 * move to a home location. IsReleasing records which shape was built, the other shape's fields are
 * set to -1 or false, and LogInfo prints only the fields of the chosen shape.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace ToolControlSystem.Wcf
{
	[Serializable]
	[DataContract]
	public class WcfToolResponsibilityUpdate
	{
		[DataMember]
		public List<int> ToolIds { get; set; }

		[DataMember]
		public bool IsReleasing { get; set; }

		[DataMember]
		public int AdminLocationId { get; set; }

		[DataMember]
		public int TransferringEmployeeId { get; set; }

		[DataMember]
		public bool AllowIssue { get; set; }

		[DataMember]
		public bool AllowIssuedChild { get; set; }

		[DataMember]
		public int HomeLocationId { get; set; }

		/// <summary>
		/// Leaves every value at its default, including a null ToolIds.
		/// </summary>
		private WcfToolResponsibilityUpdate()
		{
		}

		public WcfToolResponsibilityUpdate(List<int> toolIds
			, int adminLocationId
			, int transferringEmployeeId
			, bool allowIssuedChild
			, bool allowIssue = false)
		{
			ToolIds = toolIds;
			AdminLocationId = adminLocationId;
			TransferringEmployeeId = transferringEmployeeId;
			AllowIssue = allowIssue;
			AllowIssuedChild = allowIssuedChild;
			HomeLocationId = -1;
			// A release always has HomeLocationId -1; AllowIssue defaults to false unless passed.
			IsReleasing = true;
		}

		public WcfToolResponsibilityUpdate(List<int> toolIds
			, int homeLocationId
			, bool allowIssuedChild)
		{
			ToolIds = toolIds;
			HomeLocationId = homeLocationId;
			AdminLocationId = -1;
			TransferringEmployeeId = -1;
			AllowIssue = false;
			AllowIssuedChild = allowIssuedChild;
			IsReleasing = false;
		}

		public string LogInfo()
		{
			var log = new StringBuilder();
			// For ToolIds 3 and 7 this writes "ToolIds = 3, 7; ". A null list makes string.Join
			// throw ArgumentNullException.
			log.Append("ToolIds = " + string.Join(", ", ToolIds) + "; ");
			log.Append($"{nameof(IsReleasing)} = {IsReleasing}; ");
			log.Append($"{nameof(AllowIssuedChild)} = {AllowIssuedChild}; ");
			if (IsReleasing)
			{
				log.Append($"{nameof(AdminLocationId)} = {AdminLocationId}; ");
				log.Append($"{nameof(AllowIssue)} = {AllowIssue}; ");
				log.Append($"{nameof(TransferringEmployeeId)} = {TransferringEmployeeId}; ");
			}
			else
			{
				log.Append($"{nameof(HomeLocationId)} = {HomeLocationId}; ");
			}
			return log.ToString();
		}
	}
}
