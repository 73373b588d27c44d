using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

#pragma warning disable 1591
namespace ToolControlSystem
{
    /// <summary>
    /// This exception is thrown when a validation failure is encountered in the service.
    /// </summary>
    public class ToolControlValidationException : ToolControlException
    {
        #region Fields

        /// <summary>
        /// Gets the <see cref="ValidationError"/>s that indicate the reasons that the
        /// object failed the non-custom part of its ValidateMethod().
        /// </summary>
        public List<ValidationError> ValidationErrors { get; }

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Always raised with the ValidationFailure code, so callers can tell these apart from
        /// other failures by the condition as well as by the type.
        /// </summary>
        public ToolControlValidationException(ConditionLocations location, List<ValidationError> errors)
            : base(new ConditionInfo(ConditionCodes.ValidationFailure, location))
        {
            ValidationErrors = errors;
        }

        #endregion Constructors

        #region Overrides

        /// <summary>
        /// Each error is written on its own line. A null errors list makes reading Message throw.
        /// </summary>
        public override string Message => $"Validation Exception @ {Condition.Location}: {string.Join(System.Environment.NewLine, ValidationErrors.Select(ve => ve.LogInfo()))}";
        
        #endregion Overrides
    }
}
#pragma warning restore 1591
