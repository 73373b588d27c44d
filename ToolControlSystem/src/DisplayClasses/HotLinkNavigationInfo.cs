using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.DisplayClasses
{
    /// <summary>
    /// Base of the hot links: the item to open, the screen it opens in and the link text.
    /// </summary>
    public abstract class HotLinkNavigationInfo : ILoggable
    {
        protected HotLinkNavigationInfo(int id, HotLinkTargetTypes targetType, string itemName)
        {
            Id = id;
            TargetType = targetType;
            ItemName = itemName;
        }

        public int Id { get; }
        public HotLinkTargetTypes TargetType { get; }
        public string ItemName { get; }

        public virtual string LogInfo() =>
            $@"{nameof(Id)}: {Id} {nameof(TargetType)}: {TargetType} {nameof(ItemName)}: {ItemName}";
    }
}
