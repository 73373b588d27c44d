using System;
using Common;
using Microsoft.Win32;

namespace ToolControlGUI.Shared.FileManagement
{
    /// <summary>
    /// Lets the user pick a file with the standard file dialog while the overlay is up. The
    /// callback gets the chosen path, or null when cancelled.
    /// </summary>
    public class FilePickerOverlayVM : AbstractOverlayVM
    {
        private readonly string mTitle;
        private readonly bool mCheckFileExists;
        private readonly Action<string> mCallback;
        private readonly string mFileName;

        public FilePickerOverlayVM(string title, FilePickerTypes pickerType, bool checkFileExists, Action<string> callback, IDisplayManagerInfo info, string fileName)
            : base(info, DialogSizeEnum.SMALL)
        {
            mTitle = title;
            mCheckFileExists = checkFileExists;
            mCallback = callback;
            mFileName = fileName;
        }

        public override void Activate()
        {
            base.Activate();

            // The file name doubles as the filter, so only files of that name are listed.
            string result = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = mTitle,
                    FileName = mFileName,
                    Filter = $"{mFileName}|{mFileName}",
                    CheckFileExists = mCheckFileExists,
                    Multiselect = false
                };
                return dialog.ShowDialog().GetValueOrDefault() ? dialog.FileName : null;
            });

            Log.Write($"File picked: {result}");
            OnFinished();
            mCallback?.Invoke(result);
        }
    }
}
