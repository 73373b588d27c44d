/*
 * Shows an error overlay built from a validation exception, a tool-control exception, a condition,
 * or a raw title with technical text, and runs an optional callback when it finishes. The public
 * constructors funnel into the last one: validation errors become ErrorItem rows, the title
 * defaults to the localized Error text, and the technical text comes from the condition's DevInfo
 * and is written to the log. Activate lays the message out for an embedded display when one
 * exists. GetQrString packs the technical text and error rows into one string, and OnFinished
 * disposes the display controller before calling the callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Common;
using GuiShared.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared.ViewModels
{
    public class ErrorMessageOverlayVM : AbstractStandardDeviceOverlayBaseVM
    {
        /// <summary>
        /// Turns one validation error into display text and a code line; the code shows field, type
        /// and item id as numbers, then the enum names, e.g. field 3, type 7, item 12 gives the
        /// localized Error word, then "3/7/12:" and the names.
        /// </summary>
        public class ErrorItem
        {
            public ErrorItem(ValidationError ve)
            {
                // Field and error type are rendered through their type converters, and Details,
                // when present, go on a new indented line.
                UserText = $"{TypeDescriptor.GetConverter(typeof(FieldTypes)).ConvertToString(ve.Field)} ({ve.ViolationValue}){ve.GetNotUniqueInfoString()}: {TypeDescriptor.GetConverter(typeof(ValidationErrorTypes)).ConvertToString(ve.Type)}{(string.IsNullOrEmpty(ve.Details) ? string.Empty : "\n   " + ve.Details)}";
                ErrorCode = $"{GUIStrings.Error} {(int)ve.Field}/{(int)ve.Type}/{ve.ItemId}: {ve.Field}/{ve.Type}";
            }
            public string UserText { get; }
            public string ErrorCode { get; }
        }

        private readonly Action mCallback;
        private GuiShared.Device.Hardware.EmbeddedDisplay.EmbeddedDisplayController mEmbeddedController;

        public string SystemInfo { get; }
        public string TechInfo { get; }
        public List<ErrorItem> ErrorCollection { get; }

        public ErrorMessageOverlayVM(ToolControlValidationException validationException, IDisplayManagerBase info, Action callback = null, string titleOverride = null, int? inactivityTimeoutSecs = null) 
            : this(validationException.Condition, info, callback, validationException.ValidationErrors.Select(ve => new ErrorItem(ve)).ToList(), titleOverride, inactivityTimeoutSecs)
        {
        }

        public ErrorMessageOverlayVM(ToolControlException toolControlException, IDisplayManagerBase info, Action callback = null, string titleOverride = null, int? inactivityTimeoutSecs = null) 
            : this(toolControlException.Condition, info, callback, null, titleOverride, inactivityTimeoutSecs)
        {
        }

        public ErrorMessageOverlayVM(ConditionInfo condition, IDisplayManagerBase info, Action callback = null, string titleOverride = null, int? inactivityTimeoutSecs = null) 
            : this(condition, info, callback, null, titleOverride, inactivityTimeoutSecs)
        {
        }

        private ErrorMessageOverlayVM(ConditionInfo condition, IDisplayManagerBase info, Action callback, List<ErrorItem> errorDetailsList, string titleOverride = null, int? inactivityTimeoutSecs = null) 
            : this(titleOverride ?? GUIStrings.Error, info, callback, condition.DevInfo(), errorDetailsList, false, inactivityTimeoutSecs)
        {
        }

        /// <summary>
        /// useAdvanceInsteadOfCancelIcon is passed to the base along with its negation, and a null
        /// inactivity timeout becomes 0.
        /// </summary>
        public ErrorMessageOverlayVM(string title, IDisplayManagerBase info, Action callback, string techInfo, List<ErrorItem> errorDetailsList = null, bool useAdvanceInsteadOfCancelIcon = false, int? inactivityTimeoutSecs = null) 
            : base(title, info, HelpMenuKey.None, true, inactivityTimeoutSecs ?? 0, false, useAdvanceInsteadOfCancelIcon, !useAdvanceInsteadOfCancelIcon, false, false, false)
        {
            mCallback = callback;
            SystemInfo = info.IdAndTimeStamp(true);
            TechInfo = techInfo;
            ErrorCollection = errorDetailsList ?? new List<ErrorItem>();
            Log.Write(techInfo);
        }

        public override void Activate()
        {
            if (Info.EmbeddedDisplay != null)
            {
                // When the instructions are just the localized Error text (case-insensitive), they
                // stay off the device, so its lines go to the technical text.
                int userWordLineCount = 0;
                string[] userWords = null;
                //the following string check is going to normal shouldn't a general user instructions about an error
                if (!string.Equals(UserInstructions, GUIStrings.Error, StringComparison.OrdinalIgnoreCase))
                {
                    userWords = GuiShared.Device.Hardware.EmbeddedDisplay.EmbeddedDisplayController.SpaceSplit(UserInstructions, Info.EmbeddedDisplay, true).ToArray();
                    userWordLineCount = userWords.Length;
                }

                // Text before the first colon is the technical summary, and text starting two
                // characters after it is the stack trace; e.g. "Bad input: at Foo" gives "Bad
                // input" and "at Foo". With no colon, the whole text is the summary.
                int stackTraceIndex = TechInfo.IndexOf(':');
                string technicalText = stackTraceIndex == -1 ? TechInfo : TechInfo.Substring(0, stackTraceIndex);
                string[] technicalWords = GuiShared.Device.Hardware.EmbeddedDisplay.EmbeddedDisplayController.SpaceSplit(technicalText, Info.EmbeddedDisplay, true).ToArray();

                // Holds the user lines, the technical lines and two footer lines, with a minimum
                // of four; e.g. no user lines and one technical line gives max(3, 4) = 4, with one
                // blank padding line.
                int arrayLength = Math.Max(userWordLineCount + technicalWords.Length + 2, 4);
                string[] lines = new string[arrayLength];
                int index = 0;
                for (int i = 0; i < userWordLineCount; i++)
                {
                    lines[index++] = userWords[i];
                }

                for (int i = 0; i < technicalWords.Length; i++)
                {
                    lines[index++] = technicalWords[i];
                }

                // Padding makes the two footer lines (identifier and UTC time) start at index 2 or
                // later.
                while (index < 2)
                {
                    lines[index++] = string.Empty;
                }
                lines[index++] = Info.SystemIdentifier + " 9.18.1.0403";

                lines[index++] = DateTime.UtcNow.ToString("yy/MM/dd HH:mm");
                //now see how much room is left and add in as much stack trace as possible.
                int linesLeft = userWordLineCount == 0 ? technicalWords.Length : 0;
                // linesLeft is the technical line count when no user lines were added, otherwise
                // 0, and is capped here at 2; e.g. three technical lines and no user text give 2.
                if (linesLeft > 2)
                {
                    linesLeft = 2;
                }
                string stackTraceInformation;
                // never put inner exception details on the device. Those should go into the logs or display after being processed by end user
                if (stackTraceIndex < 0 || TechInfo.Length <= stackTraceIndex + 2)
                {
                    // Empty when there is no colon, or nothing follows the colon and the character
                    // after it.
                    stackTraceInformation = string.Empty;
                }
                else
                {
                    stackTraceInformation = TechInfo.Substring(stackTraceIndex + 2);
                }

                // The controller gets the cancel command, the stack trace text, the line budget
                // for it and the prepared lines.
                mEmbeddedController = new Device.Hardware.EmbeddedDisplay.EmbeddedDisplayController(Info, CancelCommand, stackTraceInformation, linesLeft, lines);
            }
            base.Activate();
        }

        protected override string GetQrString()
        {
            // TechInfo comes first with no newline after it, then one line per error as code,
            // colon and user text.
            StringBuilder stringBuilder = new StringBuilder(TechInfo);
            foreach(ErrorItem item in ErrorCollection)
            {
                stringBuilder.Append(item.ErrorCode);
                stringBuilder.Append(": ");
                stringBuilder.AppendLine(item.UserText);
            }
            return stringBuilder.ToString();
        }

        protected override void AdvanceCommandExecute()
        {
            // Advance finishes the overlay the same way as the finish command.
            FinishCommandExecute();
        }

        protected override void OnFinished()
        {
            if (mEmbeddedController != null)
            {
                mEmbeddedController.Dispose();
                mEmbeddedController = null;
            }
            base.OnFinished();
            // The callback runs after the base teardown, whichever path led to OnFinished.
            mCallback?.Invoke();
        }
    }
}
