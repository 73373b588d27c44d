using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// One update for connected clients: the call to make on an admin channel and on a device
	/// channel. A side that must never get the update throws NotSupportedException.
	/// </summary>
	public interface ICallbackUpdate
	{
		Action<IAdminClientServiceCallback> GetAdminUpdate();

		Action<IDeviceServiceCallback> GetDeviceUpdate();

		string LogInfo();
	}
}
