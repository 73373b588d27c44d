using System;
using System.IO;
using Common;
using GuiShared.ViewModels;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Asks the user to accept the end user license agreement. Accepting writes the acceptance
    /// file, whose existence later counts as acceptance; declining runs the decline callback.
    /// </summary>
    public class EulaDialogOverlayVM : DialogOverlayVM
    {
        public EulaDialogOverlayVM(IDisplayManagerInfo info, string fileName, Action declineCallback)
            : base("Do you accept the End User License Agreement?", info, accepted => OnAnswered(accepted, fileName, declineCallback), GUIStrings.Yes, GUIStrings.No)
        {
        }

        private static void OnAnswered(bool accepted, string fileName, Action declineCallback)
        {
            if (!accepted)
            {
                Log.Write("EULA declined");
                declineCallback?.Invoke();
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, $"Accepted {DateTime.UtcNow:u} by {Environment.UserName}");
            Log.Write("EULA accepted");
        }
    }
}
