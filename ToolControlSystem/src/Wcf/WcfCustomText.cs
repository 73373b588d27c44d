using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A customer text in every supported language (a row of the CustomText table). The language
    /// properties are named by culture, as the CustomText columns are. Text that is not Localized
    /// is the same in every language.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomText : ILoggable
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public bool Localized { get; set; }

        [DataMember]
        public string de { get; set; }

        [DataMember]
        public string en { get; set; }

        [DataMember]
        public string es { get; set; }

        [DataMember]
        public string fr { get; set; }

        [DataMember]
        public string it { get; set; }

        [DataMember]
        public string ja { get; set; }

        [DataMember]
        public string ko { get; set; }

        [DataMember]
        public string pt { get; set; }

        [DataMember]
        public string zh { get; set; }

        /// <summary>
        /// True when both hold the same texts; the ids are not compared.
        /// </summary>
        public bool TextEqual(WcfCustomText other)
        {
            return other != null && Localized == other.Localized && de == other.de && en == other.en && es == other.es && fr == other.fr
                && it == other.it && ja == other.ja && ko == other.ko && pt == other.pt && zh == other.zh;
        }

        /// <summary>
        /// True when other has the same text (case ignored) in one of the languages; language is
        /// the first such language.
        /// </summary>
        public bool IsNotUnique(WcfCustomText other, out Languages language)
        {
            foreach (var candidate in new[] { Languages.English, Languages.French, Languages.German, Languages.Italian, Languages.Portuguese,
                Languages.Spanish, Languages.Korean, Languages.Japanese, Languages.Chinese })
            {
                string text = ToString(candidate.ToCultureString());
                if (other != null && !string.IsNullOrWhiteSpace(text)
                    && string.Equals(text, other.ToString(candidate.ToCultureString()), StringComparison.OrdinalIgnoreCase))
                {
                    language = candidate;
                    return true;
                }
            }
            language = Languages.English;
            return false;
        }

        /// <summary>
        /// The text in the current UI language.
        /// </summary>
        public override string ToString() => ToString(LanguageHelpers.GetCurrentUITwoLetterISOLanguageName_Safe());

        /// <summary>
        /// The text in the language of a two-letter culture name; English for any other.
        /// </summary>
        public string ToString(string cultureString)
        {
            switch (cultureString)
            {
                case "de": return de;
                case "es": return es;
                case "fr": return fr;
                case "it": return it;
                case "ja": return ja;
                case "ko": return ko;
                case "pt": return pt;
                case "zh": return zh;
                default: return en;
            }
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(Localized)} = {Localized}; ");
            sb.Append("en = " + en + "; ");
            if (Localized)
            {
                sb.Append("de = " + de + "; ");
                sb.Append("es = " + es + "; ");
                sb.Append("fr = " + fr + "; ");
                sb.Append("it = " + it + "; ");
                sb.Append("ja = " + ja + "; ");
                sb.Append("ko = " + ko + "; ");
                sb.Append("pt = " + pt + "; ");
                sb.Append("zh = " + zh + "; ");
            }
            return sb.ToString();
        }
    }
}
