/*
 * Lays out text for a small character display and scrolls it, with a right-hand column reserved
 * for marks (" X" for close, up and down arrows). The constructors split the text into
 * display-width lines and pad them to at least one screen. Locked lines at the top are drawn once,
 * and UpdateDisplayedText redraws the rows below them from mTextIndex and sends the whole screen
 * through the display registration. TextUpdated replaces the unlocked lines, and OnButtonPressed
 * moves mTextIndex within limits that CanScrollDown and CanScrollUp enforce. Dispose ends the
 * registration, after which updates are no longer sent.
 */
using GuiShared.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using IEmbeddedDisplayController = GuiShared.Device.Hardware.EmbeddedDisplay.IEmbeddedDisplayController;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	public class EmbeddedDisplayController : IEmbeddedDisplayController, IDisposable
	{
		#region Member Vars

		/// <summary>
		/// Holds every line, locked header lines first and then body lines, padded with empty
		/// strings to at least the display height.
		/// </summary>
		protected string[] mTextLines;
		protected int mDisplayTextLines;
		/// <summary>
		/// Scroll offset applied to the rows below the locked lines; row i shows
		/// mTextLines[mTextIndex + i].
		/// </summary>
		protected int mTextIndex = 0;
		/// <summary>
		/// Count of trailing padding lines, so scrolling stops at the last real line instead of
		/// scrolling into blanks.
		/// </summary>
		protected int mEmptyTextLines = 0;
		/// <summary>
		/// The current screen, one string per display row, that is sent through the registration.
		/// </summary>
		protected string[] mDisplayStrings;
		protected bool mSupportsScrolling;
		/// <summary>
		/// One right-edge mark per display row, appended when each row is trimmed to fit.
		/// </summary>
		protected string[] mEndCapStrings;

		/// <summary>
		/// Top rows that are drawn once at setup and never scroll.
		/// </summary>
		protected int mLockedDisplayLines;

		protected IDisplayManagerBase mInfo;
		private ICommand mCloseOverlayCommand;

		private EmbeddedDisplayManager.Registration mDisplayRegistration;

		#endregion

		#region Constructors

		public EmbeddedDisplayController(IDisplayManagerBase info,
			ICommand closeOverlayCommand, string displayText, int lockedDisplayLines = 0,
			string[] preFormattedText = null, bool lockPreFormattedTextLines = false, int minimumDisplayTextReservedLines = 0,
			bool forceScrollingEnabled = false)
		{
			ProcessConstructorValues(info, closeOverlayCommand, lockedDisplayLines, displayText, preFormattedText, lockPreFormattedTextLines, minimumDisplayTextReservedLines, forceScrollingEnabled);
		}

		public EmbeddedDisplayController(IDisplayManagerBase info,
			ICommand closeOverlayCommand, string lockedTitle, string updateableText, 
			int minimumTitleReservedLines = 1, int minimumDisplayTextReservedLines = 1)
		{
			string[] titleLines;
			// The title is split two columns narrower than the display to leave room for the mark
			// column.
			titleLines = SpaceSplit(lockedTitle, info.EmbeddedDisplay.DisplayColumns - 2, minimumTitleReservedLines).ToArray();

			ProcessConstructorValues(info, closeOverlayCommand, 0, updateableText, titleLines, true, minimumDisplayTextReservedLines);
		}

		private void ProcessConstructorValues(IDisplayManagerBase info,
			ICommand closeOverlayCommand, int lockedDisplayLines, string displayText,
			string[] preFormattedText, bool lockPreFormattedTextLines, int minimumDisplayTextReservedLines,
			bool forceScrollingEnabled = false)
		{
			if (lockPreFormattedTextLines)
			{
				// When pre-formatted lines are locked, every one of them becomes a fixed header
				// row.
				mLockedDisplayLines = preFormattedText != null ? preFormattedText.Length : 0;
			}
			else
			{
				mLockedDisplayLines = lockedDisplayLines;
			}

			if (mLockedDisplayLines >= info.EmbeddedDisplay.DisplayLines)
			{
				// At least one row is always left for scrolling text; with four display lines and
				// a five-line header, three lines stay locked.
				mLockedDisplayLines = info.EmbeddedDisplay.DisplayLines - 1;
			}
			// mInfo and the close command must be set before SetupDisplayedText, which reads both
			// to choose widths and marks.
			mInfo = info;
			mCloseOverlayCommand = closeOverlayCommand;
			mDisplayTextLines = mInfo.EmbeddedDisplay.DisplayLines;
			mDisplayStrings = new string[mInfo.EmbeddedDisplay.DisplayLines];
			for (int i = 0; i < mDisplayStrings.Length; i++)
			{
				mDisplayStrings[i] = new string(' ', mInfo.EmbeddedDisplay.DisplayColumns);
			}
			SetupDisplayedText(displayText, preFormattedText, minimumDisplayTextReservedLines, forceScrollingEnabled);

			// Registration comes before the first UpdateDisplayedText, whose send is skipped while
			// the registration is null.
			mDisplayRegistration = mInfo.EmbeddedDisplay.RegisterForControl(this);
			UpdateDisplayedText();
		}

		#endregion

		#region IEmbeddedDisplayController

		public static string FormatDateTimeLocal(DateTime dt)
		{
			// Produces a fixed 14-character local-time stamp.
			return dt.ToLocalTime().ToString("yy/MM/dd HH:mm");
		}

		public void ChildClosing()
		{
			// Recomputes the scrolled rows and sends the whole screen again.
			UpdateDisplayedText();
		}

		public bool OverridesButtonPress
		{
			get { return false; }
		}

		public virtual void Dispose()
		{
			// The null check makes a second Dispose do nothing.
			if (mDisplayRegistration != null)
			{
				mDisplayRegistration.Dispose();
				mDisplayRegistration = null;
			}
		}

		#endregion

		#region MenuControl

		public void TextUpdated(string updatedText, bool autoScrollDown = false, bool preserveSpacing = false)
		{
			// Only lines after the locked header are replaced; the array keeps its setup size, so
			// extra new lines are not kept.
			int start = mLockedDisplayLines;
			int index = 0;

			string[] newLines;
			// preserveSpacing cuts the text into fixed-width chunks and keeps spaces as they are;
			// otherwise words are wrapped by SpaceSplit. Either way two columns are left for the
			// marks when scrolling is on.
			if (preserveSpacing)
			{
				newLines = LazyChunkSplit(updatedText, mInfo.EmbeddedDisplay.DisplayColumns - (mSupportsScrolling ? 2 : 0)).ToArray();

			}
			else
			{
				newLines = SpaceSplit(updatedText, mInfo.EmbeddedDisplay.DisplayColumns - (mSupportsScrolling ? 2 : 0)).ToArray();
			}
			mEmptyTextLines = 0;
			while (start < mTextLines.Length)
			{
				if (index < newLines.Length)
				{
					mTextLines[start] = newLines[index++];
				}
				else
				{
					mTextLines[start] = String.Empty;
					mEmptyTextLines++;
				}
				start++;
			}

			if (autoScrollDown)
			{
				// Scrolls to the last screen of real lines, for example to keep newly typed text
				// visible.
				while (CanScrollDown())
				{
					mTextIndex++;
				}
			}

			//Reset text position in case it was scrolled, and could be now after changing put off the end
			while (CanScrollUp() && mTextIndex + mDisplayTextLines > (mTextLines.Length - mEmptyTextLines))
			{
				mTextIndex--;
			}

			UpdateDisplayedText();
		}

		private void SetupDisplayedText(string freeText, string[] preFormattedText, int minimumReservedFreeTextLines,
			bool forceScrollingEnabled = false)
		{
			const int RIGHT_CAP = 2;
			int count = 0;
			int fullDisplayColumns = mInfo.EmbeddedDisplay.DisplayColumns;
			int preFormatLength = preFormattedText != null ? preFormattedText.Length : 0;
			string[] textLines = null;

			// A scroll column is reserved up front when scrolling is forced, there is a close
			// command, or there is a pre-formatted header, or when the header alone overflows.
			// Otherwise a full-width fit is tried first.
			bool needScollbarFreeText = (forceScrollingEnabled || mCloseOverlayCommand != null || preFormatLength != 0) ||
				preFormatLength > mInfo.EmbeddedDisplay.DisplayLines;
			// The full width is tried first, and the split is redone two columns narrower only if
			// the result would not fit on one screen.
			if (!needScollbarFreeText)
			{
				//Try fit text into single lines
				textLines = SpaceSplit(freeText, fullDisplayColumns, minimumReservedFreeTextLines).ToArray();
				if (textLines.Length + preFormatLength > mInfo.EmbeddedDisplay.DisplayLines)
				{
					needScollbarFreeText = true;
				}
			}
			if (needScollbarFreeText)
			{
				fullDisplayColumns -= RIGHT_CAP;
				textLines = SpaceSplit(freeText, fullDisplayColumns, minimumReservedFreeTextLines).ToArray();
			}
			int totalLineCount = (textLines != null ? textLines.Length : 0) + 
				(preFormattedText != null ? preFormattedText.Length : 0);
			// Sized to at least the display height so UpdateDisplayedText can always read a full
			// screen of rows.
			mTextLines = new string[Math.Max(totalLineCount, mInfo.EmbeddedDisplay.DisplayLines)];

			if (preFormattedText != null)
			{
				for (int i = 0; i < preFormattedText.Length; i++)
				{
					// Header lines are cut to the chosen width.
					mTextLines[count++] = preFormattedText[i].Length > fullDisplayColumns ?
						preFormattedText[i].Substring(0, fullDisplayColumns) : preFormattedText[i];
				}
				for (int i = 0; i < textLines.Length; i++)
				{
					mTextLines[count++] = textLines[i];
				}
			}
			else
			{
				for (int i = 0; i < textLines.Length; i++)
				{
					mTextLines[count++] = textLines[i];
				}
			}
			mEmptyTextLines = mTextLines.Length - count;
			while (count < mTextLines.Length)
			{
				mTextLines[count++] = String.Empty;
			}

			// Scrolling is on when the lines exceed one screen or when it is forced.
			mSupportsScrolling = mTextLines.Length > mInfo.EmbeddedDisplay.DisplayLines | forceScrollingEnabled;

			mEndCapStrings = new string[mInfo.EmbeddedDisplay.DisplayLines];
			count = 0;
			mEndCapStrings[count++] = mCloseOverlayCommand != null ? $" X" : string.Empty;

			if (mSupportsScrolling)
			{
				if (mInfo.EmbeddedDisplay.DisplayLines < 3)
				{
					// The close mark and both arrows use the first three rows.
					throw new NotSupportedException("Assuming at least 3 lines available");
				}
				mEndCapStrings[count++] = $" {mInfo.EmbeddedDisplay.UpArrow}";
				mEndCapStrings[count++] = $" {mInfo.EmbeddedDisplay.DownArrow}";
			}
			for (int i = count; i < mInfo.EmbeddedDisplay.DisplayLines; i++)
			{
				mEndCapStrings[i++] = String.Empty;
			}

			//Setup initial display text
			for (int i = 0; i < mLockedDisplayLines; i++)
			{
				// Locked rows are drawn only here; UpdateDisplayedText starts below them.
				mDisplayStrings[i] = mInfo.EmbeddedDisplay.TrimLineToFit(mTextLines[i], mEndCapStrings[i]);
			}
		}

		protected void UpdateDisplayedText()
		{
			if (mTextLines.Length != 0)
			{
				// The source index starts past the locked lines, offset by the scroll position;
				// CanScrollDown keeps it within the array.
				int index = mTextIndex + mLockedDisplayLines;
				for (int i = mLockedDisplayLines; i < mDisplayTextLines; i++)
				{
					mDisplayStrings[i] = mInfo.EmbeddedDisplay.TrimLineToFit(mTextLines[index++], mEndCapStrings[i]);
				}
			}
			mDisplayRegistration?.SetTextRequest(mDisplayStrings);
		}

		#endregion

		#region Splitters

		protected static IEnumerable<string> LazyChunkSplit(string str, int chunkSize, int minLines = 0)
		{
			int lineNum = 0;
			// Cuts the string into chunkSize pieces and keeps its spaces. An empty string gives
			// only the minLines padding.
			for (int i = 0; i < str.Length; i += chunkSize)
			{
				lineNum++;
				yield return str.Substring(i, Math.Min(chunkSize, str.Length - i));
			}

			while (lineNum < minLines)
			{
				lineNum++;
				yield return String.Empty;
			}
		}

		public static IEnumerable<string> SpaceSplit(string str, IEmbeddedDisplayManager displayMgr, bool cancelEnabled, int minLines = 0)
		{
			return SpaceSplit(str, displayMgr.DisplayColumns - (cancelEnabled ? 2 : 0), minLines);
		}

		/// <summary>
		/// Wraps text at spaces into lines of at most lineSize characters and splits words that do
		/// not fit. With lineSize 5, "ab cdefgh" gives "ab cd" and "efgh": "ab " leaves 2 columns,
		/// "cd" fills them, and "efgh" starts the next line.
		/// </summary>
		public static IEnumerable<string> SpaceSplit(string str, int lineSize, int minLines = 0)
		{
			// create the lines
			StringBuilder sb = new StringBuilder();
			int lineRemaining = lineSize;
			int lineNum = 0;

			void AppendWord(string word)
			{
				sb.Append(word);
				lineRemaining -= word.Length;
				// The space after a word is added only when there is room, and TrimEnd removes it
				// when the line is yielded.
				if (lineRemaining > 0)
				{
					sb.Append(' ');
					lineRemaining -= 1;
				}
			}

			void NewLine()
			{
				sb.Clear();
				lineNum++;
				lineRemaining = lineSize;
			}

			// Runs of spaces produce empty pieces, which are skipped.
			foreach (var word in str.Split(' ').Where(w => !string.IsNullOrWhiteSpace(w)))
			{
				//Try full word in space remaining
				if (word.Length <= lineRemaining)
				{
					AppendWord(word);
				}
				//Try word on new line
				else if (word.Length <= lineSize)
				{
					yield return sb.ToString().TrimEnd();
					NewLine();
					AppendWord(word);
				}
				//Split word over the rest of this line and the next
				else if (word.Length <= lineSize + lineRemaining)
				{
					sb.Append(word.Substring(0, lineRemaining));
					// The line is exactly full here, so it has no trailing space to trim.
					yield return sb.ToString();
					var remainder = word.Substring(lineRemaining, word.Length - lineRemaining);
					NewLine();
					AppendWord(remainder);
				}
				else
				{
					// A word longer than a whole line starts on a fresh line and is cut into
					// full-width pieces; the remainder starts the next line.
					if (sb.Length > 0)
					{
						yield return sb.ToString().TrimEnd();
						NewLine();
					}

					int i = 0;
					for (; word.Length - i > lineSize; i += lineSize)
					{
						yield return word.Substring(i, lineSize);
						lineNum++;
					}
					if (word.Length > i)
					{
						AppendWord(word.Substring(i, word.Length - i));
					}
				}
			}

			//Add final line
			if (sb.Length > 0)
			{
				lineNum++;
				yield return sb.ToString().TrimEnd();
			}

			// Pads with empty lines so callers can reserve a minimum number of rows.
			while (lineNum < minLines)
			{
				lineNum++;
				yield return String.Empty;
			}
		}

		#endregion

		#region IButtonPress

		public virtual bool OnButtonPressed(EmbeddedDisplayButtons button)
		{

			switch (button)
			{
				case EmbeddedDisplayButtons.BottomArrow:
					if (CanScrollDown())
					{
						mTextIndex++;
						UpdateDisplayedText();
					}
					// Scroll buttons report handled even at a limit, where nothing moves.
					return true;

				case EmbeddedDisplayButtons.TopArrow:
					if (CanScrollUp())
					{
						mTextIndex--;
						UpdateDisplayedText();
					}
					return true;

				case EmbeddedDisplayButtons.CancelButton:
					mCloseOverlayCommand?.Execute(null);
					return true;
			}
			// False tells subclasses and callers that the button was not used.
			return false;
		}

		private bool CanScrollDown()
		{
			// The last valid offset is the line count minus the screen height and the padding: 7
			// lines with 1 padding on a 4-line screen allow offsets 0 to 2.
			return mSupportsScrolling && mTextIndex < (mTextLines.Length - (mDisplayTextLines + mEmptyTextLines));
		}

		private bool CanScrollUp()
		{
			return mSupportsScrolling && mTextIndex > 0;
		}

		#endregion
	}
}
