/*
 * An overlay that lets the user choose legacy import options and hands the choice back through a
 * callback. SelectedOptions starts as a fresh options object that the view edits in place.
 * DoneCommand ends the overlay: true logs and passes the options, false passes null, and
 * OnFinished runs in both cases.
 */
using System;
using System.Windows.Input;
using GuiShared;
using ToolControlSystem.Enums;
using ToolControlGUI;
using ToolControlGUI.Shared;
using GuiShared.ViewModels;


namespace Service_Config.Database.LegacyImport
{
    public class LegacyImportOptionsSelectVM : AbstractOverlayVM
    {
        private readonly Action<LegacyImporter.ImportOptions> mCallback;

        public LegacyImporter.ImportOptions SelectedOptions { get; }
        public ICommand DoneCommand { get; }

        public LegacyImportOptionsSelectVM(Action<LegacyImporter.ImportOptions> callback, IDisplayManagerInfo info)
        : base(info, 0, null)
        {
            mCallback = callback;
            SelectedOptions = new LegacyImporter.ImportOptions();
            // The command parameter must be a bool, because ExecuteDelegate casts it directly and
            // throws on null or any other type.
            DoneCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LegacyImportOptionsSelect, HandlerType.WindowsControl, true)
            {
                CanExecuteDelegate = (x) => true,
                ExecuteDelegate = (x) => OnUserSelection((bool)x)
            };
        }

        private void OnUserSelection(bool x)
        {
            if(x)
            {
                SelectedOptions.LogInfo();
                mCallback?.Invoke(SelectedOptions);
            }
            else
            {
                // Null is how the callback learns the user cancelled.
                mCallback?.Invoke(null);
            }
            OnFinished();
        }
    }
}
