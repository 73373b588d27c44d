/*
 * Declares the read-only values a tool display exposes: grid and location text, descriptions,
 * condition view and sort key, personal flag, assigned employee.
 */
using ToolControlSystem.Enums;

namespace Database.DisplayClasses
{
	public interface IToolDisplay
	{
		string PrimaryGridData { get; }
		string LocationInfo { get; }
		string ToolDescriptionString { get; }
		string IssuedToolDescriptionString { get; }
		bool IsPersonalTool { get; }
		ConditionViewTypes ConditionViewCondition { get; }
		string ConditionSort { get; }
		int? AssignedEmployeeId { get; }
	}
}
