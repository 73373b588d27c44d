/*
 * Turns a configurable display pattern into text for a tool's primary grid cell and its details.
 * Patterns use {0} to {4} for the five built-in fields and {uID} for a master-tool user-defined
 * field. ConvertDisplayFormattingToStringFormat renumbers {uID} items into positions after the
 * built-ins, and an instance fills those positions through GetFormatArgs, computed once on first
 * use. Static helpers also build column headers, editor field choices, default patterns and
 * validation errors. The literal two characters backslash and n split a pattern into at most two
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.DisplayClasses
{
    public class ToolDisplayFormatting
    {
        /// <summary>
        /// Maps each built-in field key to its fixed argument position, a getter for its localized
        /// label, and a getter for its value on a tool. Positions 0 to 4 must stay in step with
        /// MAX_STATIC_FORMATTING_ARGS_INDEX, because GetFormatArgs sizes its list from that
        /// constant and IsValidItem accepts numbers up to it.
        /// </summary>
        private static readonly Dictionary<string, (int Index, Func<string> GetField, Func<IToolDisplayFormatted, object> GetValue)>
            StaticFieldsFormattingDictionary =
                new Dictionary<string, (int Index, Func<string> GetField, Func<IToolDisplayFormatted, object> GetValue)>
                {
                    {
                        "PartNumber",
                        (Index: 0,
                            GetField: () => GUIStrings.PartNumber,
                            GetValue: td => td.MasterTool.PartNumber)
                    },
                    {
                        "Description",
                        (Index: 1,
                            GetField: () => GUIStrings.Description,
                            GetValue: td => td.MasterTool.Description)
                    },
                    {
                        "SerialNumber",
                        (Index: 2,
                            GetField: () => GUIStrings.SerialNumber,
                            GetValue: td => td.ToolInfo?.SerialNumber)
                    },
                    {
                        "CustomerID",
                        (Index: 3,
                            GetField: () => GUIStrings.CustomerId,
                            GetValue: td => td.ToolInfo?.CustomerID)
                    },
                    {
                        "Tag",
                        (Index: 4,
                            GetField: () => GUIStrings.Tag,
                            GetValue: td => td.ToolInfo?.Tag)
                    }
                };

        private readonly string mPrimaryStringFormat;
        private readonly string mDetailsStringFormat;
        /// <summary>
        /// Built on the first read of PrimaryGridData or DetailsData, then reused for both.
        /// </summary>
        private readonly Lazy<object[]> mFormatArgsLazy;

        private const int MAX_VERTICAL_LINES = 2;
        private const string UDF_PREFIX = "u";
        private const int MAX_STATIC_FORMATTING_ARGS_INDEX = 4;

        public ToolDisplayFormatting(IToolDisplayFormatted toolDisplay, string primaryStringFormat, string detailsStringFormat)
        {
            mPrimaryStringFormat = primaryStringFormat;
            mDetailsStringFormat = detailsStringFormat;
            mFormatArgsLazy = new Lazy<object[]>(() => GetFormatArgs(toolDisplay));
        }

        /// <summary>
        /// Fills positions 0 to 4 from the dictionary, then appends the master tool's user-defined
        /// values in order. Those values must follow the same order as the field list given to
        /// ConvertDisplayFormattingToStringFormat, so that {5}, {6} and so on line up; two
        /// user-defined fields give a seven-item array.
        /// </summary>
        public object[] GetFormatArgs(IToolDisplayFormatted toolDisplay)
        {
            // static fields at the beginning of the array; UDFs follow
            var formatArgsList = Enumerable.Range(0, MAX_STATIC_FORMATTING_ARGS_INDEX+1).Select(_ => (object)null).ToList();
            foreach (var (index, _, getValue) in StaticFieldsFormattingDictionary.Values)
            {
                formatArgsList[index] = getValue(toolDisplay);
            }

            var args = formatArgsList
                .Concat(new List<object>(toolDisplay.MasterTool.UserDefinedFieldsForDisplay))
                .ToArray();

            return args;
        }

        public string PrimaryGridData => GetFormattedToolData(mPrimaryStringFormat);
        public string DetailsData => GetFormattedToolData(mDetailsStringFormat);

        /// <summary>
        /// string.Format throws FormatException if the pattern names a position beyond the argument
        /// array.
        /// </summary>
        private string GetFormattedToolData(string stringFormat)
        {
            return string.Format(stringFormat, mFormatArgsLazy.Value);
        }

        /// <summary>
        /// Each field in the list takes the next index from 5 upward, whether or not the pattern
        /// uses it. For example, with field IDs 12 then 7, "{0} {u7}\n{u12}" becomes "{0} {6}" and
        /// "{5}" on two lines. The split is on the literal backslash-n text, and lines past the
        /// second are dropped.
        /// </summary>
        public static string ConvertDisplayFormattingToStringFormat(List<WcfUserDefinedField> masterToolUdfs, string displayFormatting)
        {
            var stringFormat = displayFormatting;
            int argIdx = MAX_STATIC_FORMATTING_ARGS_INDEX + 1;
            masterToolUdfs.ForEach(udf => stringFormat = stringFormat.Replace("{" + UDF_PREFIX + udf.ID + "}", "{" + argIdx++ + "}"));

            return ApplyNewLineFormatting(stringFormat.Split(new[] {@"\n"}, StringSplitOptions.None));
        }

        /// <summary>
        /// Headers come one per format item, not one per line, so only the first two items' labels
        /// appear, each on its own line. For example, "{0} {1} {2}" shows the part number and
        /// description labels.
        /// </summary>
        public static string GetColumnHeaderFromFormatting(List<WcfUserDefinedField> masterToolUdfs, string displayFormatting)
        {
            return ApplyNewLineFormatting(GetColumnHeaderList(masterToolUdfs, displayFormatting));
        }

        /// <summary>
        /// A u-prefixed item resolves to the name of the field with that ID; a plain number
        /// resolves to the built-in label at that index. A missing field, an unknown index or an
        /// unparsable item gives the localized error text. For an unknown index, FirstOrDefault
        /// returns a default tuple whose GetField is null, which the null-conditional invoke
        /// handles.
        /// </summary>
        public static IEnumerable<string> GetColumnHeaderList(List<WcfUserDefinedField> masterToolUdfs, string displayFormatting) 
        {
            var unrecognizedHeaderText = GUIStrings.Error;

            return GetFormatItems(displayFormatting)
                .Select(item =>
                {
                    if (item.StartsWith(UDF_PREFIX))
                    {
                        if (int.TryParse(item.Replace(UDF_PREFIX, string.Empty), out int udfId))
                        {
                            return masterToolUdfs.FirstOrDefault(udf => udf.ID == udfId)?.NameText.ToString() ??
                                   unrecognizedHeaderText;
                        }
                    }
                    else
                    {
                        if (int.TryParse(item, out int idx))
                        {
                            return StaticFieldsFormattingDictionary.Values.FirstOrDefault(v => v.Index == idx).GetField?.Invoke() ??
                                   unrecognizedHeaderText;
                        }
                    }

                    return unrecognizedHeaderText;
                }
            );
        }

        /// <summary>
        /// Splits on "{" and keeps each piece's text up to its first "}", so "A{0} {u5}\n" yields
        /// "0" and "u5". Pieces with no "}" are dropped, and braces are neither escaped nor checked
        /// for pairing.
        /// </summary>
        public static IEnumerable<string> GetFormatItems(string displayFormatting)
        {
            return displayFormatting.Split('{').Where(f => f.Contains('}')).Select(f => f.Split('}')[0]);
        }

        private static string ApplyNewLineFormatting(IEnumerable<string> lines)
        {
            return string.Join(Environment.NewLine, lines.Take(MAX_VERTICAL_LINES));
        }

        /// <summary>
        /// Defaults point at built-in positions, giving "{0}" and "{1}".
        /// </summary>
        public static string GetPrimaryFormattingDefault() => GetStringFormatIndexForField("PartNumber");
        public static string GetDetailsFormattingDefault() => GetStringFormatIndexForField("Description");

        private static string GetStringFormatIndexForField(string field)
        {
            return "{" + StaticFieldsFormattingDictionary[field].Index + "}";
        }

        /// <summary>
        /// Built-in choices use their index as the reference ("0" to "4"), and field choices use
        /// "u" plus the ID. These match the item forms that the parser and IsValidItem accept.
        /// </summary>
        public static List<FieldChoice> GetFieldChoices(List<WcfUserDefinedField> masterToolUdfs)
        {
            return StaticFieldsFormattingDictionary.Values
                .Select(v => new FieldChoice(v.GetField(), v.Index.ToString()))
                .Concat(masterToolUdfs.Select(udf => new FieldChoice($"{udf.NameText}", UDF_PREFIX + udf.ID)))
                .ToList();
        }
        
        public class FieldChoice
        {
            public string DisplayName { get; }
            public string Reference { get; }

            public FieldChoice(string displayName, string reference)
            {
                DisplayName = displayName;
                Reference = reference;
            }

            /// <summary>
            /// Lets list controls show the display name.
            /// </summary>
            public override string ToString() => DisplayName;

        }

        /// <summary>
        /// A null or empty pattern gives one EmptyField error. Otherwise the line count is the
        /// number of backslash-n markers plus one, so two markers exceed the two-line limit. Each
        /// invalid item adds its own InvalidString error, and all errors are collected rather than
        /// stopping at the first.
        /// </summary>
        public static List<ValidationError> Validate(string displayFormatting)
        {
            var validationErrors = new List<ValidationError>();
            if (String.IsNullOrEmpty(displayFormatting))
            {
                validationErrors.Add(new ValidationError(-1, ValidationErrorTypes.EmptyField, FieldTypes.ToolAttributeDisplayFormatting, String.Empty));
            }
            else
            {
                var verticalLines = Regex.Matches(displayFormatting, @"\\n").Count + 1;
                if (verticalLines > MAX_VERTICAL_LINES)
                {
                    validationErrors.Add(new ValidationError(
                        -1,
                        ValidationErrorTypes.VerticalLimitReached,
                        FieldTypes.ToolAttributeDisplayFormatting,
                        displayFormatting,
                        $"Too many vertical lines (limit = {MAX_VERTICAL_LINES})"
                    ));
                }

                validationErrors.AddRange(GetFormatItems(displayFormatting).Where(item => !IsValidItem(item))
                    .Select(invalidItem => new ValidationError(-1, ValidationErrorTypes.InvalidString,
                        FieldTypes.ToolAttributeDisplayFormatting, displayFormatting + " (" + invalidItem + ")")));
            }

            return validationErrors;
        }

        /// <summary>
        /// A u-prefixed item needs an integer after the prefix, but the field ID is not checked
        /// against existing fields. A plain integer must be at most 4, and any other item is
        /// invalid.
        /// </summary>
        internal static bool IsValidItem(string item)
        {
            if (item.StartsWith(UDF_PREFIX))
            {
                return int.TryParse(item.Replace(UDF_PREFIX, string.Empty), out int _);
            }
            else
            {
                if (int.TryParse(item, out int i))
                {
                    return i <= MAX_STATIC_FORMATTING_ARGS_INDEX;
                }
            }

            return false;
        }
    }
}
