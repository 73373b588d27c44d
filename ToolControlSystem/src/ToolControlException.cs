using System;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// This exception is thrown when a top level module wants to convey specific information about
    /// a failure condition to the next higher level of code.
    /// Before throwing this exception, a <see cref="ConditionCodes"/> should be logged.
    /// </summary>
    public class ToolControlException : Exception
    {
        #region Fields

        /// <summary>
        /// Gets the condition that caused this <see cref="ToolControlException"/>.
        /// </summary>
        public ConditionInfo Condition { get; }

        #endregion Fields

        #region Methods
        
        /// <summary>
        /// Returns a string for developers that explains the Condition.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // Throws NullReferenceException if the exception was built with a null condition.
            // Message depends on this, so reading Message fails in the same case.
            return Condition.DevInfo();
        }

        #endregion Methods

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="ToolControlException"/>.
        /// </summary>
        /// <param name="condition">The <see cref="Condition"/> that caused this exception.</param>
        /// <param name="innerException">The <see cref="Exception"/> that caused this exception.</param>
        public ToolControlException(ConditionInfo condition, Exception innerException = null)
            : base(string.Empty, innerException)
        {
            // The base message is empty; the visible text comes from the Message override, which
            // builds it from Condition each time it is read.
            Condition = condition;
        }

        #endregion Constructors

        // The message is built from the condition on demand rather than in the constructor.
        public override string Message => LogInfo();
    }
}
