using System;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Utility functions for the enum <see cref="LocationGenericTypes"/>
    /// </summary>
    public static class LocationGenericTypesHelper
    {
        /// <summary>
        /// Process a delegate for each enum flag in LocationGenericTypesHelper.
        /// </summary>
        /// <param name="theType">Location generic types.</param>
        /// <param name="flagAction">Action to process.</param>
        public static void DoForAllActiveTypes( this LocationGenericTypes theType, 
            Action<LocationGenericTypes> flagAction )
        {
            // Enum.GetValues also returns the composite and empty members, so they are skipped and
            // only single flags are reported.
            foreach ( LocationGenericTypes value in Enum.GetValues( typeof( LocationGenericTypes ) ) )
            {
                // All would match any type that covers all of its bits, and None is zero, which
                // HasFlag always reports as set.
                if ( value == LocationGenericTypes.All ||
                    value == LocationGenericTypes.None )
                {
                    continue;
                }

                if ( theType.HasFlag( value ) )
                {
                    flagAction.Invoke( value );
                }
            }
        }

        /// <summary>
        /// Returns generic types that are in theTypes but not in otherTypes
        /// </summary>
        public static LocationGenericTypes TypesNotIn( this LocationGenericTypes theTypes, LocationGenericTypes otherTypes )
        {
            // Clears the bits of otherTypes, for example (A | B) with otherTypes B gives A.
            return theTypes & ~otherTypes;
        }

        /// <summary>
        /// Iterate thru flags in LocationGenericTypesHelper.
        /// </summary>
        public static void IterateAllFlags( Action<LocationGenericTypes> action )
        {
            // Unlike DoForAllActiveTypes, this skips Deactivated but keeps None, so the action
            // also receives None.
            foreach ( LocationGenericTypes value in Enum.GetValues( typeof( LocationGenericTypes ) ) )
            {
                if ( value == LocationGenericTypes.All ||
                    value == LocationGenericTypes.Deactivated )
                {
                    continue;
                }

                action.Invoke( value );
            }
        }
    }
}
