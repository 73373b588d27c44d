/*
 * Carries one request for the sound player: either a sound file with optional text to speak and a
 * play option, or, through the second constructor, a sentinel that only carries a new language.
 */
using ToolControlSystem.Enums;

namespace GuiShared
{
	public class SoundInfo
	{
		public enum PlayOptions
		{
			Once,
			Nag,
			ForceNag,
			OnlyIfNag,
		}

		public SoundFiles SoundFile { get; }
		public string TextToSpeak { get; }
		public PlayOptions PlayOption { get; }

		public bool IsLanguageChangeSentinel
		{
			get;
		}

		public Languages NewLanguage
		{
			get;
		}

		public SoundInfo(SoundFiles soundFile, string customText = null, PlayOptions playOption = PlayOptions.Once)
		{
			SoundFile = soundFile;
			TextToSpeak = customText;
			PlayOption = playOption;
			IsLanguageChangeSentinel = false;
		}

		public SoundInfo(Languages newLanguage)
		{
			NewLanguage = newLanguage;
			IsLanguageChangeSentinel = true;
		}
	}
}
