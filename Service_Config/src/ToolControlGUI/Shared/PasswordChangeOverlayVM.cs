using System;
using System.Security;
using System.Windows.Controls;
using System.Windows.Input;
using GuiShared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Asks for a password, and a user name when requested. The callback gets the password and
    /// user name, or nulls when cancelled. The Done command takes the view's PasswordBox as its
    /// parameter, so the password never passes through a binding.
    /// </summary>
    public class PasswordChangeOverlayVM : AbstractOverlayVM
    {
        private readonly Action<SecureString, string> mCallback;
        private readonly bool mPasswordRequired;

        public string Prompt { get; }
        public bool RequestUserName { get; }
        public string UserName { get; set; }

        public ICommand DoneCommand { get; }
        public ICommand CancelCommand { get; }

        public PasswordChangeOverlayVM(IDisplayManagerInfo info, string prompt, bool requestUserName, Action<SecureString, string> callback, bool passwordRequired = true)
            : base(info, DialogSizeEnum.SMALL)
        {
            Prompt = prompt;
            RequestUserName = requestUserName;
            mCallback = callback;
            mPasswordRequired = passwordRequired;

            DoneCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ChangePassword, HandlerType.CallingThread)
            {
                CanExecuteDelegate = x => !mPasswordRequired || ((x as PasswordBox)?.SecurePassword.Length ?? 0) > 0,
                ExecuteDelegate = x => Done(((PasswordBox)x).SecurePassword, RequestUserName ? UserName : null)
            };
            CancelCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ChangePassword, HandlerType.CallingThread)
            {
                ExecuteDelegate = x => Done(null, null)
            };
        }

        private void Done(SecureString password, string userName)
        {
            OnFinished();
            mCallback?.Invoke(password, userName);
        }
    }
}
