/*
 * Adds pending status changes to a tool display: a summary string, an undo, item id and optional
 * in-process id.
 */
using ToolControlSystem.DisplayClasses;

namespace Database.DisplayClasses
{
	public interface IDropOffToolDisplay : IToolDisplay
	{
		string StatusChangesString { get; }
		int? InProcessId { get; set; }
		int ItemId { get; }
		void UndoStatusChanges();
	}
}
