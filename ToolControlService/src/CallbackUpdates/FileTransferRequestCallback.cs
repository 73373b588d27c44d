/*
 * Sends a file transfer request to device clients only; the admin path is unsupported and throws
 * NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class FileTransferRequestCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfFileTransferRequest mUpdate;

		// ### Constructors

		public FileTransferRequestCallback(WcfFileTransferRequest update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// The readonly request set in the constructor is what every device callback receives
			// through OnFileTransferRequest.
			return (callback) => callback.OnFileTransferRequest(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
