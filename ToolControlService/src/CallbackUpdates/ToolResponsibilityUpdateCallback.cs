/*
 * Pairs a tool responsibility update with the responsible employee id for devices only;
 * GetAdminUpdate throws NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only tool responsibility change with the responsible employee.
	/// </summary>
	public class ToolResponsibilityUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfToolResponsibilityUpdate mUpdate;
		private readonly int mRespEmpId;

		// ### Constructors

		public ToolResponsibilityUpdateCallback(WcfToolResponsibilityUpdate update, int respEmpId)
		{
			// There is no null check, so a null update is passed on to the device as is.
			mUpdate = update;
			mRespEmpId = respEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// Both arguments are read from the fields each time the action runs, so a single
			// action serves any number of device callbacks.
			return (callback) => callback.OnToolResponsibilityUpdate(mUpdate, mRespEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
