/*
 * Builds WcfCustomizationUpdate objects, each holding a customization plus the employee and
 * location ids it is a default for. The first query joins Customizations with
 * EmployeeDefaultCustomizations, starting one update per new customization id and collecting
 * employee ids. A second query joins Customizations with LocationDefaultCustomizations and adds
 * location ids to updates already created, looked up by customization id. GetJoinedGetters must
 * run before GetMultiQueryJoinedGetter and before Table, TableWithAlias or the key members,
 * because it creates mCustomizationGetter. GetPendingUpdate reports a missing customization as a
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfCustomizationUpdateGetter : AbstractMultiQueryGetter<WcfCustomizationUpdate>
    {
        private WcfCustomizationGetter mCustomizationGetter;
        private WcfCustomizationRelation_Employee_Getter mCustomizationRelation_Employee_Getter;
        private WcfCustomizationRelation_Location_Getter mCustomizationRelation_Location_Getter;

        protected override string LocalAlias { get; } = "cu";
        /// <summary>
        /// This getter has no columns of its own; extraction reads every value through the joined
        /// getters.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>();


        public WcfCustomizationUpdateGetter(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public override string Table => mCustomizationGetter.Table;
        protected override string TableWithAlias => Table + " AS " + mCustomizationGetter.Alias;

        internal override string PrimaryKey => mCustomizationGetter.PrimaryKey;
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mCustomizationGetter.GetPrimaryKeyFilters(key);
        }
        /// <summary>
        /// An update is keyed by the ID of its customization, matching PrimaryKey above.
        /// </summary>
        protected override int GetPrimaryKey(WcfCustomizationUpdate item)
        {
            return item.Customization.ID;
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mCustomizationGetter = new WcfCustomizationGetter(mDbConnection, Alias);
            // The relation table joins on CustomizationId against the customization alias just
            // created, so the customization getter must exist first.
            mCustomizationRelation_Employee_Getter = new WcfCustomizationRelation_Employee_Getter(mDbConnection, Alias, "CustomizationId = " + mCustomizationGetter.Alias + ".ID");

            return new List<IQueryBuilder>() { mCustomizationGetter, mCustomizationRelation_Employee_Getter };
        }
        protected override List<MultiQuery> GetMultiQueryJoinedGetter()
        {
            // Reuses mCustomizationGetter from GetJoinedGetters; calling this earlier would
            // dereference a null field.
            mCustomizationRelation_Location_Getter = new WcfCustomizationRelation_Location_Getter(mDbConnection, Alias, "CustomizationId = " + mCustomizationGetter.Alias + ".ID");

            return new List<MultiQuery>()
            {
                new MultiQuery()
                {
                    JoinedGetters = new List<IQueryBuilder>() { mCustomizationGetter, mCustomizationRelation_Location_Getter },
                    Extractor = x=>ExtractFromDataReader_CustomizationRelation_Location(x.dr, x.itemDictionary, x.lastItem)
                }
            };
        }

        public WcfCustomizationUpdate GetPendingUpdate(int id)
        {
            WcfCustomizationUpdate update = GetByPrimaryKey(id);


            // A customization id with no row comes back as an update with Delete set. It carries
            // that id and fixed filler values.
            if (update == null)
            {
                update = new WcfCustomizationUpdate();
                update.Customization = new WcfCustomization(id, "delete", CustomizationTypes.Station, null, "delete");
                update.Delete = true;
            }

            return update;
        }

        /// <summary>
        /// One update can span several rows, one for each linked employee or location.
        /// </summary>
        protected override bool SingleItemRequiresMutipleReads { get; } = true;

        public override WcfCustomizationUpdate ExtractFromDataReader(DbDataReader dr)
        {
            // Only the overload that takes items and lastItem is used.
            throw new NotSupportedException();
        }
        public override WcfCustomizationUpdate ExtractFromDataReader(DbDataReader dr, List<WcfCustomizationUpdate> items, WcfCustomizationUpdate lastItem)
        {
            int? customizationId = mCustomizationGetter.ExtractIdFromDataReader(dr);
            if (customizationId == null)
                return null;


            WcfCustomizationUpdate item;
            // This relies on the rows of one customization arriving together. Example: rows (3,
            // employee 1), (3, employee 2), (4, none) give update 3 with EmployeeIds [1, 2] and
            // update 4 with EmployeeIds left null.
            if (lastItem == null || customizationId != lastItem.Customization.ID)
            {
                item = new WcfCustomizationUpdate
                {
                    Customization = mCustomizationGetter.ExtractFromDataReader(dr, customizationId.Value),
                };
                items.Add(item);
            }
            else
            {
                item = lastItem;
            }

            WcfCustomizationRelation relation_employee = mCustomizationRelation_Employee_Getter.ExtractFromDataReader(dr);
            if (relation_employee != null)
            {
                if (item.EmployeeIds == null)
                    item.EmployeeIds = new List<int>();
                // The Contains check keeps an employee id from being listed twice when the join
                // repeats it.
                if (!item.EmployeeIds.Contains(relation_employee.OwnerId))
                    item.EmployeeIds.Add(relation_employee.OwnerId);
            }

            return item;
        }

        /// <summary>
        /// Fills location ids into updates made by the first query; it never creates new ones.
        /// </summary>
        private WcfCustomizationUpdate ExtractFromDataReader_CustomizationRelation_Location(DbDataReader dr, IDictionary<int, WcfCustomizationUpdate> itemDictionary, WcfCustomizationUpdate lastItem)
        {
            int? customizationId = mCustomizationGetter.ExtractIdFromDataReader(dr);
            if (customizationId == null)
                return null;


            WcfCustomizationUpdate item;
            if (lastItem == null || customizationId != lastItem.Customization.ID)
            {
                // The dictionary indexer throws KeyNotFoundException if the first query produced
                // no update for this id.
                item = itemDictionary[customizationId.Value];
            }
            else
            {
                item = lastItem;
            }

            WcfCustomizationRelation relation_location= mCustomizationRelation_Location_Getter.ExtractFromDataReader(dr);
            if (relation_location != null)
            {
                // LocationIds stays null for a customization with no location defaults, rather
                // than becoming an empty list.
                if (item.LocationIds == null)
                    item.LocationIds = new List<int>();
                if (!item.LocationIds.Contains(relation_location.OwnerId))
                    item.LocationIds.Add(relation_location.OwnerId);
            }

            return item;
        }
    }
}
