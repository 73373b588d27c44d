using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// A device update that covers several pending updates; all of them are deleted once it has
	/// been sent.
	/// </summary>
	public interface IBatchedCallbackUpdate
	{
		List<WcfPendingUpdate> BatchedPendingUpdates { get; }
	}
}
