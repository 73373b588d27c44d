/*
 * Declares a read-only display name and an editable flag.
 */
namespace Database.DisplayClasses
{
	public interface IProfilePicker
	{
		bool IsEditable { get; }
		string DisplayName { get; }
	}
}
