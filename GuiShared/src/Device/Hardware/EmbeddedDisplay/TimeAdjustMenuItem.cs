/*
 * Provides a menu entry that shows a name followed by a time value between left and right arrows,
 * for example "U Time ←  250→", with the value right-aligned in five characters. Both display
 * names always hold the same formatted text. SelectCommand does nothing, so the owning controller
 * handles the arrow presses, and UpdateTimeDisplay reformats the text and raises a change event
 * for each name.
 */
using Common;
using GuiShared.ViewModels;
using System.Windows.Input;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	internal class TimeAdjustMenuItem : NotifyPropertyChangedBase, IMenuButtonProvider
	{
		private string mDisplayName;
		private string mShortDisplayName;

		/// <summary>
		/// The unformatted name, kept so the text can be rebuilt for each new time.
		/// </summary>
		private readonly string mBaseName;

		public TimeAdjustMenuItem(string displayName, int timeValue, IDisplayManagerBase info)
		{
			string s = FormatDisplayName(displayName, timeValue);
			mBaseName = displayName;
			mDisplayName = s;
			mShortDisplayName = s;
			SelectCommand = info.CommandFactory.Create((_) => { }, ToolControlSystem.Enums.ConditionLocations.All);
		}

		public string DisplayName
		{
			get => mDisplayName;
			set
			{
				mDisplayName = value;
				OnPropertyChanged(nameof(DisplayName));
			}
		}

		public string ShortDisplayName
		{
			get => mShortDisplayName;
			set
			{
				mShortDisplayName = value;
				OnPropertyChanged(nameof(ShortDisplayName));
			}
		}
		public ICommand SelectCommand { get; }

		private string FormatDisplayName(string baseName, int time)
		{
			return $"{baseName} \u2190{time,5}\u2192";
		}

		public void UpdateTimeDisplay(int time)
		{
			// DisplayName is set first and its value is copied into ShortDisplayName, so both
			// raise change events.
			ShortDisplayName = DisplayName = FormatDisplayName(mBaseName, time);
		}
	}
}
