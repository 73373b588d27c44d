/*
 * Sorts incoming event log entries into those to notify at once and those to hold back, then turns
 * each batch into emails or text messages. FilterEvents keeps check-in, transfer and device status
 * detail events. Events that are not delayed go to GroupByNotification, which looks up recipients
 * per status type and source location and merges events bound for the same recipient before
 * SendNotifications builds bodies and addresses. Check-ins and transfers of delayed status types
 * wait until a device status detail event for the same device arrives, and status change requests
 * from online devices wait until a download-complete check-in from that device.
 */
using Database;
using ToolControlSystem.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlSystem.Wcf;
using Database.Getters;
using ToolControlSystem.LocalizedText;
using Common;
using ToolControlSystem.Interfaces;
using Database.Update;
using System.ComponentModel;
using System.Globalization;
using System.ServiceModel;

namespace ToolControlService
{
	public class NotificationsManager : IDisposable
	{
		/// <summary>
		/// Part numbers and tool descriptions are cut to these lengths in each body line, so a
		/// 70-character description keeps its first 55 characters.
		/// </summary>
		private const int PART_NUMBER_LENGTH_MAX = 20;
		private const int TOOL_NAME_LENGTH_MAX = 55;
		private IServiceInfo mInfo;
		private IEmailSupport mEmailSupport;
		/// <summary>
		/// Held check-ins and transfers of delayed-notification status types; a DeviceStatusDetail
		/// event for the same device releases them, and a check-in and transfer with the same tool
		/// and status cancel each other out.
		/// </summary>
		private List<WcfEventLog> mDelayedStatusEvents = new List<WcfEventLog>();
		/// <summary>
		/// Status change requests from devices that were online when the requests arrived, kept
		/// until a check-in from that device releases or drops them.
		/// </summary>
		private List<WcfEventLog> mPendingStatusRequestEventsFromOnlineDevice = new List<WcfEventLog>();
		private Object mLockObject = new Object();

		public NotificationsManager(IServiceInfo serviceInfo)
		{
			mInfo = serviceInfo;
			mEmailSupport = serviceInfo.EmailManager;
		}

		/// <summary>
		/// Events with any other action are ignored. Immediate notifications are sent first, then
		/// delayed events are held or released, and only then can check-ins and transfers release
		/// or drop held status change requests.
		/// </summary>
		public void FilterEvents(List<WcfEventLog> events)
		{
			if (events == null || events.Count == 0)
			{
				return;
			}

			//these are the delayed checkin events that could be filtered out and stored for later
			var delayableEvents = events.Where(x => x.Action == LogActions.Toolcheckin || x.Action == LogActions.Tooltransfer || x.Action == LogActions.DeviceStatusDetail).ToList();

			//device status details and delayed notification status types are held for delayed processing
			var filteredOut = delayableEvents.Where(x => x.Action == LogActions.DeviceStatusDetail || 
					(x.DataType == EventLogDataTypes.StatusType && ((ToolStatuses)x.DataIDIs).IsDelayedNotificationType())).ToList();

			//any transfer/checkin that is not delayed is sent right away
			var notDelayed = delayableEvents.Except(filteredOut).ToList();
			
			//process all events that are not delayed first
			if (notDelayed.Count > 0)
			{
				GroupByNotification(notDelayed);
			}


			if (filteredOut.Count > 0)
			{
				ProcessDelayedNotifications(filteredOut);	
			}

			if (notDelayed.Count > 0)
			{
				ProcessDeviceOfflineEvents(notDelayed);
			}
		}

		/// <summary>
		/// Only StatusChangeRequest and AllStatusChangeRequest events are considered, grouped per
		/// device. deviceIdsOnline is read for each group, so it must be non-null whenever such
		/// events are present.
		/// </summary>
		public void FilterStatusChangeRequests(List<WcfEventLog> events, int[] deviceIdsOnline)
		{
			lock(mLockObject)
			{
				if (events == null || events.Count == 0)
				{
					return;
				}

				foreach (var device in events.Where(x => x.Action == LogActions.StatusChangeRequest || x.Action == LogActions.AllStatusChangeRequest).GroupBy(x => x.DeviceID))
				{
					// Requests from an online device are held; those from an offline device are
					// notified at once.
					if (deviceIdsOnline.Any(d => d == device.Key))
					{
						mPendingStatusRequestEventsFromOnlineDevice.AddRange(device);
						//a status change request on a device that is online waits until the transaction is sent or offline
					}
					else
					{
						GroupByNotification(device.ToList());
					}
				}
			}
		}

		private void ProcessDeviceOfflineEvents(List<WcfEventLog> events)
		{
			lock (mLockObject)
			{
				// With nothing held there is nothing for these events to match, so the loop is
				// skipped.
				if (mPendingStatusRequestEventsFromOnlineDevice.Count == 0)
				{
					return;
				}

				foreach (var evt in events)
				{
					if (evt.Action == LogActions.Toolcheckin)
					{
						// A download-complete check-in releases and notifies every request held
						// for that device. Candidates are collected into a list first so that they
						// can be removed from the shared list while it is walked.
						if (evt.DataIDIs == (int)DeviceConnectionStatus.DownLoadComplete)
						{
							var statusChangeRequestsFromDevice = mPendingStatusRequestEventsFromOnlineDevice.Where(e => e.DeviceID == evt.DeviceID).ToList();
							foreach (var statusChangeRequest in statusChangeRequestsFromDevice)
							{
								mPendingStatusRequestEventsFromOnlineDevice.Remove(statusChangeRequest);
							}
							if (statusChangeRequestsFromDevice.Count > 0)
							{
								GroupByNotification(statusChangeRequestsFromDevice);
							}
						}
						else
						{
							// Any other check-in drops the first held single-tool request with the
							// same tool and status, and no notification is sent for it.
							var matchingSingleStatusChangeRequest = mPendingStatusRequestEventsFromOnlineDevice.FirstOrDefault
							(e => e.ToolId == evt.ToolId && e.DataIDIs == evt.DataIDIs && e.Action == LogActions.StatusChangeRequest);

							if (matchingSingleStatusChangeRequest != null)
							{
								mPendingStatusRequestEventsFromOnlineDevice.Remove(matchingSingleStatusChangeRequest);
								//not yet processed by the database transaction, but it came from an online device this isn't necessary
							}
						}
					}
					else if (evt.Action == LogActions.Tooltransfer)
					{
						// A transfer drops the first held AllStatusChangeRequest with the same
						// tool and status.
						var matchingSingleStatusChangeRequest = mPendingStatusRequestEventsFromOnlineDevice.FirstOrDefault
							(e => e.ToolId == evt.ToolId && e.DataIDIs == evt.DataIDIs && e.Action == LogActions.AllStatusChangeRequest);

						if (matchingSingleStatusChangeRequest != null)
						{
							mPendingStatusRequestEventsFromOnlineDevice.Remove(matchingSingleStatusChangeRequest);
							//not yet processed by the database transaction, but it came from an online device this isn't necessary
						}
					}
				}
			}
		}

		private void GroupByNotification(List<WcfEventLog> events)
		{
			List<NotificationGroupings> groupings = new List<NotificationGroupings>();
			// Both LocationSourceID and DataIDIs are read with Value, so an event missing either
			// one throws here. For example, two events with status A and one with status B, all
			// from source 1, form two groups.
			var eventsByTypeAndSource = events.GroupBy(x => new { LocSrc = x.LocationSourceID.Value, StatusType = (ToolStatuses)x.DataIDIs.Value });

			using (var con = Database.DalFactory.GetDbConnection(mInfo.DbConnectionString))
			{
				con.Open();
				NotificationsDb notificationDb = new NotificationsDb(con, true);

				// Recipient records are grouped by source, destination employee, destination group
				// and email flag. When another status group has already produced a grouping with
				// the same keys, its events are appended there and the new grouping's contact
				// records are dropped, so each recipient key gets one message. Each grouping gets
				// its own copy of the events, so appending does not change other groupings.
				foreach(var group in eventsByTypeAndSource)
				{
					//the group is grouped by type and source.  create new list of lists to further group them by contact
					foreach (var notGroup in notificationDb.GetRecipientsForEvent(group.Key.StatusType, group.Key.LocSrc).GroupBy(n => new { n.SourceId, n.DestEmployeeId, n.DestGroupId, sendEmail = n.SendEmail }).Select(n => new NotificationGroupings
					{
						SourceId = n.Key.SourceId,
						DestEmployee = n.Key.DestEmployeeId,
						DestGroup = n.Key.DestGroupId,
						SendEmail = n.Key.sendEmail,
						Events = group.ToList(),
						ContactInfos = n.ToList()
					}))
					{
						var sameEvent = groupings.FirstOrDefault(g =>
							g.SourceId == notGroup.SourceId &&
							g.DestEmployee == notGroup.DestEmployee && g.DestGroup == notGroup.DestGroup &&
							g.SendEmail == notGroup.SendEmail);
						if (sameEvent != null)
						{
							sameEvent.Events.AddRange(notGroup.Events);
						}
						else
						{
							groupings.Add(notGroup);
						}
					}
				}
			}

			// Sending happens after the recipient lookup connection is closed.
			SendNotifications(groupings);
		}

		/// <summary>
		/// Events are handled in batch order, so a DeviceStatusDetail event that comes before a
		/// check-in in the same batch does not release that check-in. Example: a check-in for tool
		/// 5 with status 3 is held; a later transfer for tool 5 with status 3 removes it, and
		/// neither is notified.
		/// </summary>
		private void ProcessDelayedNotifications(List<WcfEventLog> delayedNotifications)
		{
			lock(mLockObject)
			{
				foreach (var evt in delayedNotifications)
				{
					if (evt.Action == LogActions.DeviceStatusDetail)
					{
						List<WcfEventLog> toBeProcessedNow = new List<WcfEventLog>();
						// The matches are copied into a list first because they are removed from
						// the held list inside the loop.
						foreach (var readyForDelayedProcessing in mDelayedStatusEvents.Where(e => e.DeviceID == evt.DeviceID).ToList())
						{
							toBeProcessedNow.Add(readyForDelayedProcessing);
							mDelayedStatusEvents.Remove(readyForDelayedProcessing);
						}
						if (toBeProcessedNow.Count > 0)
						{
							GroupByNotification(toBeProcessedNow);
						}
					}
					else if (evt.Action == LogActions.Toolcheckin)
					{
						// Matching looks at tool and status only, not device, and removes just the
						// first matching transfer.
						var matching = mDelayedStatusEvents.FirstOrDefault(x => x.Action == LogActions.Tooltransfer && evt.ToolId == x.ToolId && evt.DataIDIs == x.DataIDIs);

						if (matching != null)
						{
							mDelayedStatusEvents.Remove(matching);
						}
						else
						{
							mDelayedStatusEvents.Add(evt);
						}
					}
					else if (evt.Action == LogActions.Tooltransfer)
					{
						var matching = mDelayedStatusEvents.FirstOrDefault(x => x.Action == LogActions.Toolcheckin && evt.ToolId == x.ToolId && evt.DataIDIs == x.DataIDIs);

						if (matching != null)
						{
							mDelayedStatusEvents.Remove(matching);
						}
						else
						{
							mDelayedStatusEvents.Add(evt);
						}
					}
				}
			}
		}

		/// <summary>
		/// Each grouping becomes one message. Email groupings carry the notification subject, while
		/// text-message groupings are sent with an empty subject.
		/// </summary>
		private void SendNotifications(List<NotificationGroupings> groupings)
		{
			foreach (var group in groupings)
			{
				//each notification has to be set individually because they could be going to different places, but notifications can be grouped by contact type for email
				var body = CreateBodyString(group);
				var emailAddresses = GetEmailAddresses(group.ContactInfos);
				if (group.SendEmail)
				{
					mEmailSupport.SendEmail(GUIStrings.ToolControlSystemNotification, body, emailAddresses);
				}
				else
				{
					mEmailSupport.SendEmail(string.Empty, body, emailAddresses);
				}
			}
		}

		private string[] GetEmailAddresses(List<NotificationOut> contactInfos)
		{
			List<string> sbEmailCc = new List<string>();
			foreach (var contact in contactInfos)
			{
				if (!contact.SendEmail)
				{
					//cell phone text message
					string domain;
					switch (contact.Carrier)
					{
						case NotificationTextCarriers.Att:
							domain = "txt.att.net";
							break;
						case NotificationTextCarriers.VZW:
							domain = "vtext.com";
							break;
						case NotificationTextCarriers.Sprint:
							domain = "messaging.sprintpcs.com";
							break;
						case NotificationTextCarriers.TMobile:
							domain = "tmomail.net";
							break;
						default:
							domain = string.Empty;
							break;
					}
					if (!string.IsNullOrEmpty(domain))
					{
						sbEmailCc.Add(contact.CellPhone + "@" + domain);
					}
				}
				else
				{
					sbEmailCc.Add(contact.EmailAddress);
				}
			}

			return sbEmailCc.ToArray();
		}

		/// <summary>
		/// A text-message grouping with more than one event collapses to a single line holding the
		/// source name, the events label and the count. Otherwise each event adds one line, with
		/// lines separated by newlines.
		/// </summary>
		private string CreateBodyString(NotificationGroupings group)
		{
			StringBuilder sbMessage = new StringBuilder();
			using (var con = Database.DalFactory.GetDbConnection(mInfo.DbConnectionString))
			{
				con.Open();
				WcfMasterToolGetter toolGetter = new WcfMasterToolGetter(con, mInfo.UserDefinedFieldCache);
				WcfLocationGetter locGetter = new WcfLocationGetter(con);
				WcfEmployeeGetter empGetter = new WcfEmployeeGetter(con);
				WcfStatusTypeGetter statusTypeGetter = new WcfStatusTypeGetter(con);

				if (!group.SendEmail && group.Events.Count > 1)
				{
					return string.Format("{0}: {1} {2}", locGetter.GetByPrimaryKey(group.SourceId).DisplayName, GUIStrings.TextEvents, group.Events.Count);
				}

				foreach (var evt in group.Events)
				{
					// A missing employee gives an empty name, while ToolId, LocationSourceID and
					// DataIDIs must all be set.
					string employeeName = evt.EmployeeId == null ? string.Empty : empGetter.GetByPrimaryKey(evt.EmployeeId.Value).DisplayName;
					var tool = toolGetter.GetByToolId(evt.ToolId.Value);
					string partNumber = tool.PartNumber.Length > PART_NUMBER_LENGTH_MAX ? tool.PartNumber.Substring(0, PART_NUMBER_LENGTH_MAX) : tool.PartNumber;
					string toolName = tool.Description.Length > TOOL_NAME_LENGTH_MAX ? tool.Description.Substring(0, TOOL_NAME_LENGTH_MAX) : tool.Description;
					// The action name comes from the LogActions type converter in the current UI
					// culture.
					string action = TypeDescriptor.GetConverter(typeof(LogActions)).ConvertToString(null, CultureInfo.CurrentUICulture, evt.Action);
					string deviceName = locGetter.GetByPrimaryKey(evt.LocationSourceID.Value).DisplayName;
					string status = statusTypeGetter.GetByPrimaryKey(evt.DataIDIs.Value).DisplayName;
					if (sbMessage.Length > 0)
					{
						sbMessage.Append("\n");
					}
					sbMessage.Append(string.Format("  {0} {1}. {2}-{3}/{4}. {5}-{6}. {7}-{8}", action, employeeName, GUIStrings.Tool, partNumber, toolName, GUIStrings.Device, deviceName, GUIStrings.Status, status));
				}
			}
			return sbMessage.ToString();
		}

		/// <summary>
		/// Disposes the email support taken from the service info in the constructor.
		/// </summary>
		public void Dispose()
		{
			mEmailSupport.Dispose();
		}
	}

	/// <summary>
	/// One recipient key, the events to report to it and the contact records used to address the
	/// message.
	/// </summary>
	public class NotificationGroupings
	{
		public int SourceId;
		public int? DestEmployee;
		public int? DestGroup;
		public bool SendEmail;
		public List<WcfEventLog> Events;
		public List<NotificationOut> ContactInfos;
	}
}
