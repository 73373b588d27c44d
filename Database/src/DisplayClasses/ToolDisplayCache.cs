/*
 * Loads the display settings that tool views need: status types, user-defined field titles, the
 * past-due threshold for issued tools, and the primary and details display formats. The database
 * constructor runs the stored formatting through ToolDisplayFormatting, producing string.Format
 * patterns keyed to master-tool user-defined fields. The internal constructor fills only titles,
 * status types and threshold, leaving the format members null or default.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using Database.Getters;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.DisplayClasses
{
    public class ToolDisplayCache
    {
        public string UserDefinedFieldTitle01 { get; }
        public string UserDefinedFieldTitle02 { get; }
        public IReadOnlyList<WcfStatusType> StatusTypes { get; }
        public int IssuedToolsPastDueTimeMinutes { get; }
        public Func<string> PrimaryHeaderGetter { get; }
        public string PrimaryStringFormat { get; }
        public string DetailsStringFormat { get; }
        public (string Primary, string Details) DisplayFormattingParameters { get; }

        public ToolDisplayCache(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            {
                // Status types are read once and exposed as a read-only list.
                StatusTypes = new WcfStatusTypeGetter(dbConnection, null, null).GetAll().AsReadOnly();
                ServiceParametersDb serviceParamDb = new ServiceParametersDb(dbConnection);
                // Only the first two titles are used; the result must hold at least two entries.
                var titles = serviceParamDb.GetUserDefinedFieldTitles();
                UserDefinedFieldTitle01 = titles[0];
                UserDefinedFieldTitle02 = titles[1];
                IssuedToolsPastDueTimeMinutes = serviceParamDb.GetIssuedToolPastDueMinutes();
                DisplayFormattingParameters = serviceParamDb.GetToolDisplayFormatting();

                // Uses the supplied cache when it is given and returns a list. Otherwise it reads
                // master-tool user-defined fields from the database.
                var masterToolUdfs = udfCache?.GetUserDefinedFieldCache(UserDefinedFieldTargets.MasterTool) ??
                                     new WcfUserDefinedFieldGetter(dbConnection, null, null).FilterByTargetTable(UserDefinedFieldTargets.MasterTool);
                // The header is a delegate over the captured field list, so each call rebuilds it
                // from the current localized labels. The two format strings are computed once,
                // here.
                PrimaryHeaderGetter = () => ToolDisplayFormatting.GetColumnHeaderFromFormatting(masterToolUdfs, DisplayFormattingParameters.Primary);
                PrimaryStringFormat = ToolDisplayFormatting.ConvertDisplayFormattingToStringFormat(masterToolUdfs, DisplayFormattingParameters.Primary);
                DetailsStringFormat = ToolDisplayFormatting.ConvertDisplayFormattingToStringFormat(masterToolUdfs, DisplayFormattingParameters.Details);
            }
        }

        /// <summary>
        /// statusTypes must not be null; the format members are left unset.
        /// </summary>
        internal ToolDisplayCache(string userDefinedFieldTitle01, string userDefinedFieldTitle02, List<WcfStatusType> statusTypes,
            int issuedToolPastDueMinutes)
        {
            UserDefinedFieldTitle01 = userDefinedFieldTitle01;
            UserDefinedFieldTitle02 = userDefinedFieldTitle02;
            StatusTypes = statusTypes.AsReadOnly();
            IssuedToolsPastDueTimeMinutes = issuedToolPastDueMinutes;
        }
    }
}
