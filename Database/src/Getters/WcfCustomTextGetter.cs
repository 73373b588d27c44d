/*
 * Reads CustomText rows into WcfCustomText objects, whose text is stored as one column and one
 * property per language. The language list is built once from the Languages enum and cached in a
 * static field shared by all instances. Each entry pairs a culture string with the WcfCustomText
 * property of that name. ColumnNames and ExtractFromDataReader both draw on this list, so every
 * Languages value needs a matching column and a matching property.
 */
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System;
using ToolControlSystem.Wcf;
using System.Reflection;
using System.Linq;
using ToolControlSystem.Enums;

namespace Database.Getters
{
    public class WcfCustomTextGetter : AbstractGetter<WcfCustomText>
    {
        public WcfCustomTextGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }


        /// <summary>
        /// Static, so the reflection lookup happens once for the process, not once per getter.
        /// </summary>
        private static List<LanguageProperty> mLanguageProperties;
        private List<LanguageProperty> LanguageProperties
        {
            get
            {
                // Filled on first use, in Languages enum order.
                if (mLanguageProperties == null)
                {
                    mLanguageProperties = new List<LanguageProperty>();
                    foreach (Languages language in Enum.GetValues(typeof(Languages)))
                    {
                        string cultureString = language.ToCultureString();
                        mLanguageProperties.Add
                        (
                            new LanguageProperty(cultureString, typeof(WcfCustomText).GetProperty(cultureString))
                        );
                    }
                }
                return mLanguageProperties;
            }
        }
        public override string Table { get; } = "CustomText";
        protected override string LocalAlias { get; }  = "ct";
        /// <summary>
        /// Rebuilt on every read: ID and Localized first, then one column per language in enum
        /// order.
        /// </summary>
        protected override List<string> ColumnNames { get
            {
                List<string> columns = new List<string> { "ID", "Localized" };

                // Add all supported language columns
                columns.AddRange(
                    LanguageProperties.Select(lp => lp.CultureString)
                );

                return columns;
            }
        }

        /// <summary>
        /// Keeps a culture string together with its reflected property so extraction needs no
        /// further lookup.
        /// </summary>
        private class LanguageProperty
        {
            public LanguageProperty(string cultureString, PropertyInfo cultureProperty)
            {
                CultureString = cultureString;
                CultureProperty = cultureProperty;
            }

            public string CultureString { get; }
            public PropertyInfo CultureProperty { get; }
        }

        public override WcfCustomText ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID means the row has no text entry, so no item is built.
            int? id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;

            WcfCustomText item = new WcfCustomText()
            {
                Id = id.Value,
                Localized = ReadBoolean(dr, "Localized"),
            };

            // Each language property is set by reflection from the column of the same culture
            // name.
            LanguageProperties.ForEach(lp => lp.CultureProperty.SetValue(item, ReadString(dr, lp.CultureString)));

            return item;
        }
    }
}
