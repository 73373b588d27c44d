/*
 * Turns the way an overlay was finished into two answers: a nullable yes/no response and whether
 * it counted as a cancel. Both switches name the same six outcomes and throw
 * NotImplementedException, carrying the value's name, for any other.
 */
using System;

namespace ToolControlSystem.Enums
{
    public static class OverlayFinishTypesExtensions
    {
        public static bool? ToTriStateResponse( this OverlayFinishTypes choice )
        {
            switch ( choice )
            {
                case OverlayFinishTypes.Accept:
                    return true;

                case OverlayFinishTypes.Decline:
                    return false;

                // Continue yields null like the three cancel outcomes, so a null response alone
                // does not mean the overlay was cancelled; IsCancelled is needed to tell them
                // apart.
                case OverlayFinishTypes.Continue:
                case OverlayFinishTypes.UserCancel:
                case OverlayFinishTypes.HardCancel:
                case OverlayFinishTypes.OverlayInactivityTimeout:
                    return null;

                default:
                    throw new NotImplementedException( choice.ToString() );
            }
        }

        public static bool IsCancelled( this OverlayFinishTypes choice )
        {
            switch ( choice )
            {
                case OverlayFinishTypes.Accept:
                case OverlayFinishTypes.Decline:
                case OverlayFinishTypes.Continue:
                    return false;

                case OverlayFinishTypes.UserCancel:
                case OverlayFinishTypes.HardCancel:
                case OverlayFinishTypes.OverlayInactivityTimeout:
                    return true;

                default:
                    throw new NotImplementedException( choice.ToString() );
            }
        }
    }
}
