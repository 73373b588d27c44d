/*
 * Checks a text value held in nine languages for a caller-chosen field and id. Every language must
 * be filled in. Unlocalized text must be identical in all languages and is length-checked once
 * through de; localized text is length-checked per language. The list gets at most one error of
 * each kind.
 */
using Common;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfCustomTextValidator
	{
		public static List<ValidationError> Validate(this WcfCustomText item, FieldTypes field, int itemId, int maximumTextLength = 255)
		{
			var eList = new List<ValidationError>();

			item.CleanUpStringProperties();

			if( string.IsNullOrWhiteSpace(item.de) || string.IsNullOrWhiteSpace(item.en) || string.IsNullOrWhiteSpace(item.es) || string.IsNullOrWhiteSpace(item.fr)
				|| string.IsNullOrWhiteSpace(item.it) || string.IsNullOrWhiteSpace(item.ja) || string.IsNullOrWhiteSpace(item.ko) || string.IsNullOrWhiteSpace(item.pt) || string.IsNullOrWhiteSpace(item.zh) )
			{
				eList.Add(new ValidationError(itemId, ValidationErrorTypes.Missing, field, string.Empty));
			}

			if( !item.Localized )
			{
				// Each language is compared to de with ordinal string equality, so a null in one
				// language and text in another counts as a mismatch.
				if( (item.de != item.en) || (item.de != item.es) || (item.de != item.fr) || (item.de != item.it) || (item.de != item.ja) || (item.de != item.ko) || (item.de != item.pt) || (item.de != item.zh ) )
				{
					eList.Add(new ValidationError(itemId, ValidationErrorTypes.DoesNotMatch, field, string.Empty));
				}

				// The missing check above does not stop execution, so de may be null here.
				if( item.de?.Length > maximumTextLength )
				{
					eList.Add(new ValidationError(itemId, ValidationErrorTypes.TooLong, field, null, $"({maximumTextLength})"));
				}
			}
			else
			{
				// A null language gives a null length, which compares false, so null values are
				// reported only by the Missing check above.
				if( item.en?.Length > maximumTextLength || item.es?.Length > maximumTextLength || item.fr?.Length > maximumTextLength || item.it?.Length > maximumTextLength
					|| item.de?.Length > maximumTextLength || item.pt?.Length > maximumTextLength || item.ja?.Length > maximumTextLength || item.ko?.Length > maximumTextLength || 
					item.zh?.Length > maximumTextLength )
				{
					eList.Add(new ValidationError(itemId, ValidationErrorTypes.TooLong, field, null, $"({maximumTextLength})"));
				}
			}

			return eList;
		}

	}
}
