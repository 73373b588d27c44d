/*
 * Wraps a category update and forwards it, unchanged, to OnCategoryUpdated for both admin and
 * device callbacks.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class CategoryUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfCategoryUpdate mUpdate;

		// ### Constructors

		public CategoryUpdateCallback(WcfCategoryUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// Each call builds a new delegate, but every delegate shares the one stored payload
			// reference, so all clients see the same instance.
			return (callback) => callback.OnCategoryUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnCategoryUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
