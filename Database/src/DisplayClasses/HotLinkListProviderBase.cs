/*
 * Base for display rows whose hot links depend only on target types. Subclasses pass one type or a
 * list of types, plus the object's id, name and home id. GetHotLinkOptions runs only for a single
 * selection: it walks the types in list order and adds one entry per recognised type. Unlisted
 * types add nothing, and a multi-selection returns an empty list.
 */
using System.Collections.Generic;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace Database.DisplayClasses
{
    public abstract class HotLinkListProviderBase : IHotLinkListProvider
    {
        /// <summary>
        /// Stores the reference passed to the constructor, so later changes the caller makes to
        /// that list are seen by GetHotLinkOptions.
        /// </summary>
        private readonly List<HotLinkTargetTypes> mTargetTypes;

        /// <summary>
        /// Wraps the single type in a one-element list and chains to the list constructor.
        /// </summary>
        protected HotLinkListProviderBase(HotLinkTargetTypes type, int objectId, string objectName, int objectHomeId) : this(new List<HotLinkTargetTypes> { type }, objectId, objectName, objectHomeId)
        {}

        protected HotLinkListProviderBase(List<HotLinkTargetTypes> types, int objectId, string objectName, int objectHomeId)
        {
            mTargetTypes = types;
            ObjectId = objectId;
            ObjectName = objectName;
            ObjectHomeId = objectHomeId;
        }

        public int ObjectId { get; }
        public string ObjectName { get; }
        public int ObjectHomeId { get; }

        public List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection)
        {
            var hotLinkOptionList = new List<HotLinkOption>();

            if (isSingleSelection)
            {
                // A type listed twice produces two identical entries, because nothing removes
                // duplicates.
                foreach (HotLinkTargetTypes type in mTargetTypes)
                {
                    switch (type)
                    {
                        // A cabinet target becomes an Employee object under the Permissions group,
                        // carrying the home id.
                        case HotLinkTargetTypes.Cabinet:
                            {
                                hotLinkOptionList.Add(new HotLinkOption(HotLinkMenuGroupTypes.Permissions, HotLinkObjectTypes.Employee, ObjectId, ObjectHomeId));
                                break;
                            }
                        case HotLinkTargetTypes.Employee:
                            {
                                hotLinkOptionList.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Employee, ObjectId, ObjectHomeId));
                                break;
                            }
                        case HotLinkTargetTypes.Location:
                            {
                                hotLinkOptionList.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, ObjectId, ObjectHomeId));
                                break;
                            }
                        // A location group uses a plain HotLinkOption with the Location object
                        // type, unlike Location, which uses LocationHotLinkOption.
                        case HotLinkTargetTypes.LocationGroup:
                            {
                                hotLinkOptionList.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Location, ObjectId, ObjectHomeId));
                                break;
                            }
                    }
                }
            }

            return hotLinkOptionList;
        }
    }
}
