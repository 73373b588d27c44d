/*
 * Holds a tool id, the id of its new master tool and the responsible employee, and hands all three
 * to a device callback; there is no admin form.
 */
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only request to move a tool to another master tool.
	/// </summary>
	public class ToolInstanceMasterUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly int mToolId;
		private readonly int mNewMasterToolId;
		private readonly int mRespEmpId;

		// ### Constructors

		public ToolInstanceMasterUpdateCallback(int toolId, int newMasterToolId, int respEmpId)
		{
			// These are plain ints fixed at construction, so every action built here sends the
			// same three ids.
			mToolId = toolId;
			mNewMasterToolId = newMasterToolId;
			mRespEmpId = respEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnToolInstanceMasterUpdate(mToolId, mNewMasterToolId, mRespEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
