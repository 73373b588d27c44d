/*
 * Sends a list of compartment updates to admin clients only; asking for a device delegate throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class CompartmentUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly List<WcfCompartmentUpdate> mUpdate;

		// ### Constructors

		public CompartmentUpdateCallback(List<WcfCompartmentUpdate> update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// The list reference itself is passed, so every admin callback receives the same List
			// instance, not a copy.
			return (callback) => callback.OnCompartmentUpdated(mUpdate);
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
