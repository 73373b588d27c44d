/*
 * Base for objects that carry an immutable Id and a home location id that derived classes may
 * reassign. FieldUpdate wraps a single typed value, and LogInfo renders both ids for logging.
 */
using ToolControlSystem.Interfaces;

namespace ToolControlSystem
{
    public class BaseObjectTarget : ILoggable
    {
        public class FieldUpdate<T_FIELD>
        {
            public FieldUpdate(T_FIELD updateValue)
            {
                UpdateValue = updateValue;
            }

            public T_FIELD UpdateValue { get; set; }
        }

        public int Id { get; }

        public BaseObjectTarget(
            int id,
            int homeLocationId)
        {
            Id = id;
            HomeLocationId = homeLocationId;
        }

        public virtual string LogInfo()
        {
            // For example, Id 5 and HomeLocationId 12 produce "Id:5; HomeLocationId:12;".
            return $"{nameof(Id)}:{Id}; " +
                $"{nameof(HomeLocationId)}:{HomeLocationId};";
        }

        public int HomeLocationId { get; protected set; }
    }
}
