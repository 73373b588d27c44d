/*
 * Holds the current device, employee and work-session context and stamps it onto WcfEventLog
 * records. StartSession, UpdateWorkLocationData and EndSession manage the session fields, and
 * Clear also drops the employee. Each CreateEventLog method chooses which context fields a given
 * kind of event carries, and eventTime defaults to the current UTC time.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlSystem
{
    [DataContract]
	[Serializable]
	public class EventLogInfo : ILoggable
	{
		[NonSerialized]
		private static readonly DateTime BaseDateTime = new DateTime(2019, 1, 1);
		public static DateTime GetDateTimeFromSessionId(int sessionId)
		{
			// Reverses the session id calculation. For example, 86400 gives 2019-01-02 00:00, a
			// value whose kind is Unspecified but which represents UTC.
			return BaseDateTime.AddSeconds(sessionId);
		}

		[DataMember]
		public WcfLocation WorkLocation { get; private set; }

		[DataMember]
		public WcfLocationGeneric LocationGeneric { get; private set; }

		[DataMember]
		public int DeviceLocationId { get; set; }

		[DataMember]
		public int DeviceParentLocationId { get; set; }

		[DataMember]
		public int? CurrentEmployeeId { get; set; }

		[DataMember]
		public int? WorkLocationParentId { get; private set; }

		[DataMember]
		public string WorkOrder { get; private set; }

		[DataMember]
		public int? SessionID { get; private set; }

		public void StartSession(int? workLocationParentId, WcfLocation workLocation, WcfLocationGeneric subLocation, string workOrder)
		{
			// The id is whole seconds since BaseDateTime, so two sessions started in the same
			// second share an id. An int holds about 68 years of seconds.
			SessionID = (int)(DateTime.UtcNow - BaseDateTime).TotalSeconds;
			WorkLocation = workLocation;
			WorkLocationParentId = workLocationParentId;
			LocationGeneric = subLocation;
			WorkOrder = workOrder;
		}

		/// <summary>
		/// Same as StartSession but keeps the existing SessionID.
		/// </summary>
		public void UpdateWorkLocationData(int? workLocationParentId, WcfLocation workLocation, WcfLocationGeneric subLocation, string workOrder)
		{
			WorkLocation = workLocation;
			WorkLocationParentId = workLocationParentId;
			LocationGeneric = subLocation;
			WorkOrder = workOrder;
		}

		/// <summary>
		/// CurrentEmployeeId survives, because only Clear resets it.
		/// </summary>
		public void EndSession()
		{
			SessionID = null;
			WorkLocation = null;
			WorkLocationParentId = null;
			LocationGeneric = null;
			WorkOrder = null;
		}

		public WcfEventLog CreateEventLogDevice(LogActions action, DateTime? eventTime, string data = null, int? employeeIdOverride = default(int?))
		{
			return new WcfEventLog
			{
				Action = action,
				EventTime = eventTime ?? DateTime.UtcNow,
				LocationSourceID = DeviceLocationId,
				ParentSourceID = DeviceParentLocationId,
				EmployeeId = employeeIdOverride ?? CurrentEmployeeId,
				LocationDestID = WorkLocation?.Id,
				ParentDestID = WorkLocationParentId,
				LocationGenericID = LocationGeneric?.Id,
				WorkOrder = WorkOrder,
				Data = data,
				SessionID = SessionID,
				DeviceID = DeviceLocationId
			};
		}

		/// <summary>
		/// Carries only the action, time, device source and data. It has no employee, session or
		/// destination.
		/// </summary>
		public WcfEventLog CreateEventLogDeviceLoggedOut(LogActions action, DateTime? eventTime, string data = null)
		{
			return new WcfEventLog
			{
				Action = action,
				EventTime = eventTime ?? DateTime.UtcNow,
				LocationSourceID = DeviceLocationId,
				ParentSourceID = DeviceParentLocationId,
				Data = data
			};
		}

		public WcfEventLog CreateEventLogForToolInDevice(LogActions action, DateTime? eventTime, int toolId, int toolHomeLocationId, int? drawerNumber, string data = null)
		{
			return new WcfEventLog
			{
				Action = action,
				EventTime = eventTime ?? DateTime.UtcNow,
				ToolId = toolId,
				LocationSourceID = toolHomeLocationId,
				Drawer = drawerNumber,
				ParentSourceID = DeviceParentLocationId,
				EmployeeId = CurrentEmployeeId,
				LocationDestID = WorkLocation?.Id,
				ParentDestID = WorkLocationParentId,
				LocationGenericID = LocationGeneric?.Id,
				WorkOrder = WorkOrder,
				Data = data,
				SessionID = SessionID,
				DeviceID = DeviceLocationId
			};
		}

		/// <summary>
		/// The destination and work order come from the tool's earlier issue rather than the
		/// current session. Employee and SessionID are still current.
		/// </summary>
		public WcfEventLog CreateEventLogForPreviouslyIssuedToolInDevice(LogActions action, DateTime? eventTime, int toolId, int toolHomeLocationId, int? drawerNumber, int? issuedLocationId, int? issuedLocationParentId, int? issuedGenericId, string workOrder, string data = null)
		{
			return new WcfEventLog
			{
				Action = action,
				EventTime = eventTime ?? DateTime.UtcNow,
				ToolId = toolId,
				Drawer = drawerNumber,
				LocationSourceID = toolHomeLocationId,
				ParentSourceID = DeviceParentLocationId,
				EmployeeId = CurrentEmployeeId,
				LocationDestID = issuedLocationId,
				ParentDestID = issuedLocationParentId,
				LocationGenericID = issuedGenericId,
				WorkOrder = workOrder,
				Data = data,
				SessionID = SessionID,
				DeviceID = DeviceLocationId
			};
		}

		public void Clear()
		{
			CurrentEmployeeId = null;
			EndSession();
		}

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append($"{nameof(DeviceLocationId)} = {DeviceLocationId}; ");
			sb.Append($"{nameof(DeviceParentLocationId)} = {DeviceParentLocationId}; ");

			// Optional fields are written only when set, so an empty session logs just the two
			// device ids.
			if (CurrentEmployeeId.HasValue)
				sb.Append($"{nameof(CurrentEmployeeId)} = {CurrentEmployeeId.Value}; ");

			if (WorkLocation != null)
				sb.Append($"{nameof(WorkLocation)} = {WorkLocation.Id} / {WorkLocation.DisplayName}; ");

			if (WorkLocationParentId.HasValue)
				sb.Append($"{nameof(WorkLocationParentId)} = {WorkLocationParentId.Value}; ");

			if (LocationGeneric != null)
				sb.Append($"{nameof(LocationGeneric)} = {LocationGeneric.Id} / {LocationGeneric.DisplayName}; ");

			if (WorkOrder != null)
				sb.Append("WorkOrder = " + WorkOrder + "; ");

			if (SessionID.HasValue)
				sb.Append($"{nameof(SessionID)} = {SessionID.Value}; ");

			return sb.ToString();
		}

		/// <summary>
		/// Joins the work location, generic sublocation and work order with " / ", skipping nulls.
		/// For example, only a location and an order give "Bay 1 / WO-7". The result is empty when
		/// all are null.
		/// </summary>
		public string WorkLocationDisplayString
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				bool hasSublocation = false;

				if (WorkLocation != null)
				{
					sb.Append(WorkLocation.DisplayName);
					hasSublocation = true;
				}

				if (LocationGeneric != null)
				{
					if (hasSublocation)
					{
						sb.Append(" / ");
					}
					sb.Append(LocationGeneric.DisplayName);
					hasSublocation = true;
				}

				if (WorkOrder != null)
				{
					if (hasSublocation)
					{
						sb.Append(" / ");
					}
					sb.Append(WorkOrder);
					hasSublocation = true;
				}

				return sb.ToString();
			}
		}
	}
}
