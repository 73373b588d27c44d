/*
 * Exposes the master tool and tool records behind a formatted display.
 */
using ToolControlSystem.Wcf;

namespace Database.DisplayClasses
{
	public interface IToolDisplayFormatted
	{
		WcfMasterTool MasterTool { get; }
		WcfTool ToolInfo { get; }
	}
}
