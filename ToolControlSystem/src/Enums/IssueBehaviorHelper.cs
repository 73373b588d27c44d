/*
 * Answers yes-or-no capability questions about an issue behavior, each method being a fixed lookup
 * over the same five behaviors with no shared state and no required call order. Durable and Kit
 * answer true in every method, while Device answers true only to IsDurable. A behavior left out of
 * a switch throws NotImplementedException, so adding a behavior means adding it to every method
 * here.
 */
using System;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Extensions and convenience methods for <see cref="IssueBehavior"/>.
    /// </summary>
    public static class IssueBehaviorHelper
    {
        /// <summary>
        /// Kit and Device count as durable, so this is not the same as comparing against Durable
        /// alone; the two consumable kinds are the only listed behaviors that answer false.
        /// </summary>
        public static bool IsDurable( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                case IssueBehavior.Device:
                    return true;

                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                    return false;

                // The exception has no message, so the stack trace is the only clue to which
                // method lacked the case.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Device is the only listed behavior answering false; the other four, including both
        /// consumable kinds, answer true.
        /// </summary>
        public static bool IsUserSelectable( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                case IssueBehavior.Kit:
                    return true;

                case IssueBehavior.Device:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// ValidToSwapForToolInstance, ValidInOpticalToolboxPocket, ValidInLockerHubCompartment,
        /// ValidToIssueOrReturnFromPortal and ValidToIssueOrReturnFromRfidCabinet give identical
        /// answers, true for Durable and Kit only, yet each holds its own table, so changing one
        /// leaves the others as they are.
        /// </summary>
        public static bool ValidToSwapForToolInstance( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                    return true;

                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                case IssueBehavior.Device:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        public static bool ValidInOpticalToolboxPocket( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                    return true;

                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                case IssueBehavior.Device:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        public static bool ValidInLockerHubCompartment( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                    return true;

                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                case IssueBehavior.Device:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Unlike the other placement checks, Consumable is accepted here while
        /// ReturnableConsumable is not, so the two consumable kinds cannot be treated as one group
        /// for this bin.
        /// </summary>
        public static bool ValidInRotaryTambourBin( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                case IssueBehavior.Consumable:
                    return true;

                case IssueBehavior.Device:
                case IssueBehavior.ReturnableConsumable:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        public static bool ValidToIssueOrReturnFromPortal( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                    return true;

                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                case IssueBehavior.Device:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        public static bool ValidToIssueOrReturnFromRfidCabinet( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                    return true;

                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                case IssueBehavior.Device:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Every listed behavior except Device answers true, so both consumable kinds pass here
        /// even though most placement checks reject them.
        /// </summary>
        public static bool ValidToolChild( this IssueBehavior behavior )
        {
            switch ( behavior )
            {
                case IssueBehavior.Durable:
                case IssueBehavior.Kit:
                case IssueBehavior.Consumable:
                case IssueBehavior.ReturnableConsumable:
                    return true;

                case IssueBehavior.Device:
                    return false;
                
                // Unknown values throw rather than defaulting to false, so an unhandled behavior
                // surfaces at the first call instead of silently answering no.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
