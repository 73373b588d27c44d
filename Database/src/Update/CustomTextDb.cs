using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Writes CustomText rows: the Localized flag and one text column per supported language, each
    /// named by its culture string (as WcfCustomTextGetter reads them).
    /// </summary>
    public class CustomTextDb : IDbUpdaterFull<WcfCustomText>, IDbUpdaterBulk<WcfCustomText>, IDbDelete<WcfCustomText>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public CustomTextDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        private static List<(string culture, PropertyInfo property)> LanguageColumns =>
            Enum.GetValues(typeof(Languages)).Cast<Languages>()
                .Select(l => l.ToCultureString())
                .Select(c => (c, typeof(WcfCustomText).GetProperty(c)))
                .ToList();

        private static (string column, SqlDbType type, object value)[] Values(WcfCustomText text)
        {
            return new[] { ("Localized", SqlDbType.Bit, (object)text.Localized) }
                .Concat(LanguageColumns.Select(lc => (lc.culture, SqlDbType.NVarChar, lc.property.GetValue(text))))
                .ToArray();
        }

        /// <summary>
        /// With identity keys the new Id is written back to the text, so the row that refers to it
        /// can be written next.
        /// </summary>
        public void Add(WcfCustomText text)
        {
            text.Id = Insert(mDbConnection, "CustomText", mUseIdentityPK, "ID", text.Id, Values(text));
        }

        /// <summary>
        /// Bulk path; every text must already carry its Id.
        /// </summary>
        public void Add(List<WcfCustomText> texts)
        {
            var columns = new[] { ("ID", typeof(int)), ("Localized", typeof(bool)) }
                .Concat(LanguageColumns.Select(lc => (lc.culture, typeof(string)))).ToArray();
            BulkInsert(mDbConnection, "CustomText", texts, columns,
                t => new object[] { t.Id, t.Localized }.Concat(LanguageColumns.Select(lc => lc.property.GetValue(t))).ToArray());
        }

        public void Update(WcfCustomText text)
        {
            DbCommandHelper.Update(mDbConnection, "CustomText", ("ID", SqlDbType.Int, text.Id), Values(text));
        }

        public void Delete(WcfCustomText text)
        {
            DbCommandHelper.Delete(mDbConnection, "CustomText", "ID", text.Id);
        }

        /// <summary>
        /// Table alias for a CustomText join, numbered so one query can join several texts.
        /// </summary>
        public static string CreateAliasPrefix(uint alias)
        {
            return "ct" + alias;
        }

        /// <summary>
        /// Select list for a CustomText join made with CreateAliasPrefix, each column named
        /// alias_column.
        /// </summary>
        public static string GetSelectAliases(uint alias)
        {
            var prefix = CreateAliasPrefix(alias);
            return string.Join(", ", new[] { "ID", "Localized" }.Concat(LanguageColumns.Select(lc => lc.culture))
                .Select(c => $"{prefix}.{c} AS {prefix}_{c}"));
        }

        public static WcfCustomText ExtractFromDataReader(uint alias, DbDataReader reader)
        {
            var prefix = CreateAliasPrefix(alias) + "_";
            var id = NullableInt(reader, prefix + "ID");
            if (id == null)
                return null;
            var text = new WcfCustomText { Id = id.Value, Localized = Convert.ToBoolean(reader[prefix + "Localized"]) };
            LanguageColumns.ForEach(lc => lc.property.SetValue(text, DbCommandHelper.String(reader, prefix + lc.culture)));
            return text;
        }
    }
}
