/*
 * Five issue behaviors; the later names are aliases, so Fixed equals Durable and PhantomConsume
 * equals Consumable.
 */
namespace ToolControlSystem.Enums
{
    public enum IssueBehavior
    {
        Durable,
        Kit,
        Device,
        Consumable,
        ReturnableConsumable,

        Fixed = Durable,
        KitTemplate = Kit,
        PhantomKit = Kit,
        ShortageBased = Device,
        PhantomConsume = Consumable
    }
}
