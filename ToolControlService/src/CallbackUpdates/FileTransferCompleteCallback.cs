using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Admin clients only: a file they asked for has reached the service.
	/// </summary>
	public class FileTransferCompleteCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfFileTransferRequest mUpdate;

		// ### Constructors

		public FileTransferCompleteCallback(WcfFileTransferRequest update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnFileTransferComplete(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			throw new NotSupportedException();
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
