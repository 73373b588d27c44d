using Common;
using System;
using System.ComponentModel;
using System.Globalization;

using ToolControlSystem.LocalizedEnums;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LanguagesLocalizedEnumConverter))]
    public enum Languages
    {
        English,
        French,
        German,
        Italian,
        Portuguese,
        Spanish,
        Korean,
        Japanese,
        Chinese
    }

    /// <summary>
    /// Provides localized language descriptions for 
    /// <see cref="Languages"/>.
    /// </summary>
    class LanguagesLocalizedEnumConverter : ResourceEnumConverter
    {
        /// <summary>
        /// Constructs an instance that uses
        /// <see cref="Languages"/>.
        /// </summary>
        public LanguagesLocalizedEnumConverter() :
            base( typeof( Languages ), EnumStrings.ResourceManager )
        {
        }
    }

    /// <summary>
    /// Utility functions to expand <see cref="Languages"/>.
    /// </summary>
    public static class LanguagesExtensions
    {
        /// <summary>
        /// Returns the two character culture string is a language.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <returns>The two letter culture string.</returns>
        public static string ToCultureString( this Languages language )
        {
            // Returns the two letter ISO 639-1 code for each supported language, for example
            // Languages.German gives "de".
            switch ( language )
            {
                case Languages.English:
                    return "en";

                case Languages.French:
                    return "fr";

                case Languages.German:
                    return "de";

                case Languages.Italian:
                    return "it";

                case Languages.Portuguese:
                    return "pt";

                case Languages.Spanish:
                    return "es";

                case Languages.Korean:
                    return "ko";

                case Languages.Japanese:
                    return "ja";

                case Languages.Chinese:
                    return "zh";

                default:
                    // Throws for an unlisted language so that a new Languages member cannot
                    // silently fall back to another culture.
                    throw new NotImplementedException(
                        string.Format( "Language {0} not implemented", language ) );
            }
        }
    }

    /// <summary>
    /// Utility functions for string expansion.
    /// </summary>
    public static class LanguageHelpers
    {
        /// <summary>
        /// Returns the two letter language name representing the
        /// current thread's ui culture.  If the language is
        /// unrecognized the function always returns English.
        /// </summary>
        /// <returns>The current two letter language name.</returns>
        public static string GetCurrentUITwoLetterISOLanguageName_Safe()
        {
            // Only the languages that ToCultureString supports are passed through; any other UI
            // culture, such as "nl", gives "en", so the result always has a matching Languages
            // value.
            switch ( CultureInfo.CurrentUICulture.TwoLetterISOLanguageName )
            {
                case "fr":
                    return "fr";

                case "de":
                    return "de";

                case "it":
                    return "it";

                case "pt":
                    return "pt";

                case "es":
                    return "es";

                case "en":
                    return "en";

                case "ko":
                    return "ko";

                case "ja":
                    return "ja";

                case "zh":
                    return "zh";

                default:
                    return "en";
            }
        }
    }
}
