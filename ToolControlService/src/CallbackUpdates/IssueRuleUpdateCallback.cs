/*
 * Wraps an issue rule and gives admin and device clients a delegate that passes it to
 * OnIssueRuleUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class IssueRuleUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfIssueRule mUpdate;

		// ### Constructors

		public IssueRuleUpdateCallback(WcfIssueRule update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// The field is readonly, so the delegate always sends the rule given to the
			// constructor.
			return (callback) => callback.OnIssueRuleUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnIssueRuleUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
