/*
 * Help overlay that shows instruction text built from the requested help key and closes when its
 * cancel command runs. The command is created through the display info's command factory, tied to
 * the help overlay's condition location.
 */
using System.Windows.Input;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    public class HelpOverlayVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        public HelpOverlayVM(IDisplayManagerBase info, HelpMenuKey id)
            : base(info)
        {
            CancelCommand = info.CommandFactory.Create(x => CancelCommandExecute(), ConditionLocations.DeviceHelpOverlay,
                                                       HandlerType.DisplayOverlay_Background, true);

            UserInstructions = string.Format("To do : implement help menu for {0}", id);
        }

        public string UserInstructions { get; }
        public ICommand CancelCommand { get; }

        private void CancelCommandExecute()
        {
            OnFinished();
        }
    }
}
