/*
 * Turns a custom text's per-language strings into CustomTextChangeInfo records, either as the
 * difference between an update and its previous version or as the list of strings currently set.
 * Localized texts are handled per language code for nine languages; non-localized texts use only
 * the en field, tagged with an empty language.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	/// <summary>
	/// Plain record of one language's text; OldText is null when the entry lists an active string
	/// rather than a change.
	/// </summary>
	public class CustomTextChangeInfo
	{
		public string Language;
		public string NewText;
		public string OldText;

		public CustomTextChangeInfo(string language, string newText, string oldText)
		{
			Language = language;
			NewText = newText;
			OldText = oldText;
		}
	}

	public static class CustomTextChangeLogger
	{
		/// <summary>
		/// Returns an empty list when old is null, so a text with no previous version yields no
		/// change records here.
		/// </summary>
		public static List<CustomTextChangeInfo> LogChanges(this WcfCustomText update, WcfCustomText old)
		{
			List<CustomTextChangeInfo> logs = new List<CustomTextChangeInfo>();
			if (old != null)
			{
				// If either side is localized, all nine languages are compared; for example,
				// turning localization on compares every language against the old values, not just
				// en.
				if (update.Localized || old.Localized)
				{
					if (update.de != old.de) logs.Add(new CustomTextChangeInfo("de", update.de, old.de));
					if (update.en != old.en) logs.Add(new CustomTextChangeInfo("en", update.en, old.en));
					if (update.es != old.es) logs.Add(new CustomTextChangeInfo("es", update.es, old.es));
					if (update.fr != old.fr) logs.Add(new CustomTextChangeInfo("fr", update.fr, old.fr));
					if (update.it != old.it) logs.Add(new CustomTextChangeInfo("it", update.it, old.it));
					if (update.ja != old.ja) logs.Add(new CustomTextChangeInfo("ja", update.ja, old.ja));
					if (update.ko != old.ko) logs.Add(new CustomTextChangeInfo("ko", update.ko, old.ko));
					if (update.pt != old.pt) logs.Add(new CustomTextChangeInfo("pt", update.pt, old.pt));
					if (update.zh != old.zh) logs.Add(new CustomTextChangeInfo("zh", update.zh, old.zh));
				}
				else
				{
					// Comparison is ordinal string inequality, so a change in case or whitespace
					// alone counts as a change.
					if (update.en != old.en) logs.Add(new CustomTextChangeInfo(string.Empty, update.en, old.en));
				}
			}
			return logs;
		}

		public static List<CustomTextChangeInfo> LogActiveStrings(this WcfCustomText item)
		{
			List<CustomTextChangeInfo> logs = new List<CustomTextChangeInfo>();
			// Blank or whitespace-only strings are treated as unset and skipped.
			if(item.Localized)
			{
				if (!string.IsNullOrWhiteSpace(item.de)) logs.Add(new CustomTextChangeInfo("de", item.de, null));
				if (!string.IsNullOrWhiteSpace(item.en)) logs.Add(new CustomTextChangeInfo("en", item.en, null));
				if (!string.IsNullOrWhiteSpace(item.es)) logs.Add(new CustomTextChangeInfo("es", item.es, null));
				if (!string.IsNullOrWhiteSpace(item.fr)) logs.Add(new CustomTextChangeInfo("fr", item.fr, null));
				if (!string.IsNullOrWhiteSpace(item.it)) logs.Add(new CustomTextChangeInfo("it", item.it, null));
				if (!string.IsNullOrWhiteSpace(item.ja)) logs.Add(new CustomTextChangeInfo("ja", item.ja, null));
				if (!string.IsNullOrWhiteSpace(item.ko)) logs.Add(new CustomTextChangeInfo("ko", item.ko, null));
				if (!string.IsNullOrWhiteSpace(item.pt)) logs.Add(new CustomTextChangeInfo("pt", item.pt, null));
				if (!string.IsNullOrWhiteSpace(item.zh)) logs.Add(new CustomTextChangeInfo("zh", item.zh, null));
			}
			else
			{
				if (!string.IsNullOrWhiteSpace(item.en)) logs.Add(new CustomTextChangeInfo(string.Empty, item.en, null));
			}
			return logs;
		}
	}

}
