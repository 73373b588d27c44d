using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace Database.Update
{
    /// <summary>
    /// A status type's behaviour is stored as the three StatusTypes flags GenerateWarning,
    /// GenerateAlert and HideIssuedTool. Warning, Alert and GableOnly set one flag each (as the
    /// legacy import reads them); the other behaviours use the remaining combinations.
    /// </summary>
    public static class StatusTypeBehaviorsHelper
    {
        private static readonly Dictionary<StatusTypeBehaviors, (bool warning, bool alert, bool hide)> Flags =
            new Dictionary<StatusTypeBehaviors, (bool warning, bool alert, bool hide)>
            {
                { StatusTypeBehaviors.Normal, (false, false, false) },
                { StatusTypeBehaviors.Warning, (true, false, false) },
                { StatusTypeBehaviors.Alert, (false, true, false) },
                { StatusTypeBehaviors.GableOnly, (false, false, true) },
                { StatusTypeBehaviors.Error, (true, true, false) },
                { StatusTypeBehaviors.Hidden, (true, false, true) },
                { StatusTypeBehaviors.ManagedOutOfBox, (false, true, true) }
            };

        public static bool GetGenerateWarning(StatusTypeBehaviors behavior) => Flags[behavior].warning;

        public static bool GetGenerateAlert(StatusTypeBehaviors behavior) => Flags[behavior].alert;

        public static bool GetHideToolStatus(StatusTypeBehaviors behavior) => Flags[behavior].hide;

        /// <summary>
        /// The behaviour the stored flags stand for.
        /// </summary>
        public static StatusTypeBehaviors GetBehavior(bool generateWarning, bool generateAlert, bool hideToolStatus)
        {
            return Flags.FirstOrDefault(f => f.Value == (generateWarning, generateAlert, hideToolStatus)).Key;
        }
    }
}
