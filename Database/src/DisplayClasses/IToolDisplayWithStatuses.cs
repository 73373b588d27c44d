/*
 * Extends a tool display with a read-only observable collection of status displays, typed by their
 * kind.
 */
using System.Collections.ObjectModel;
using ToolControlSystem.DisplayClasses;

namespace Database.DisplayClasses
{
	public interface IToolDisplay<T_STATUS_DISPLAY> : IToolDisplay
		where T_STATUS_DISPLAY : IToolStatusDisplay
	{
		ReadOnlyObservableCollection<T_STATUS_DISPLAY> ToolStatusesCollection { get; }
	}
}
