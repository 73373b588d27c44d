using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    public class CustomFault
    {
        public CustomFault(ConditionInfo condition, ValidationError[] validationErrors = null)
        {
            Condition = condition;
            ValidationErrors = validationErrors;
        }

        public CustomFault()
        { }

        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public ConditionInfo Condition { get; set; }
        
        [DataMember]
        public ValidationError[] ValidationErrors { get; set; }

        /// <summary>
        /// This is being added for use on the server side prior to writing to a log file, so as not to expose the
        /// stack trace to the client side.
        /// </summary>
        public string GetConditionForLog()
        {
            // Condition is dereferenced without a null check, so a fault built with the
            // parameterless constructor and no condition throws here.
            var info = new List<string> {Condition.DevInfo(), Message};

            if (ValidationErrors != null)
            {
                info.AddRange(ValidationErrors.Select(e => e.LogInfo()));
            }

            // Null or blank entries, such as an unset Message, are dropped so the log holds no
            // empty lines.
            return string.Join("\n", info.Where(e => !string.IsNullOrWhiteSpace(e)));
        }
    }
}
