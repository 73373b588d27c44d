/*
 * Maps a DialogOverlayOptions value to a DialogOverlayVM with the matching localized prompt and
 * button labels.
 */
using System;
using GuiShared;
using GuiShared.ViewModels;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Builds the standard yes/no dialogs; the callback gets true for the first choice.
    /// </summary>
    public static class DialogOverlayVMFactory
    {
        public static DialogOverlayVM Create(DialogOverlayOptions option, IDisplayManagerBase info, Action<bool> callback)
        {
            switch (option)
            {
                case DialogOverlayOptions.Discard:
                    // The discard label comes first, so the callback gets true when the user
                    // chooses to discard the unsaved changes.
                    return new DialogOverlayVM(GUIStrings.UnsavedChangesWarning, info, callback, GUIStrings.UnsavedChangesDiscardOption, GUIStrings.UnsavedChangesReturnOption);
                default:
                    // An enum value added without a case here fails only at run time, when that
                    // option is requested.
                    throw new ArgumentOutOfRangeException(nameof(option), option, null);
            }
        }
    }
}
