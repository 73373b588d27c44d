/*
 * Holds two shared read-only placeholders labelled with the localized Locked text: an employee
 * with Id -1 and an internal-site location with Id 1.
 */
using Common;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace GuiShared
{
  public static class EmployeeDefaults
  {
    public static readonly WcfEmployee EmployeeLocked = new WcfEmployee
    {
      Id = -1
    , LastName = ToolControlSystem.LocalizedText.GUIStrings.Locked
    };

    public static readonly WcfLocation LocationLocked = new WcfLocation(ToolControlSystem.Enums.LocationTypes.Internal_Site)
    {
      Id = 1,
      Name = ToolControlSystem.LocalizedText.GUIStrings.Locked
    };
  }
}
