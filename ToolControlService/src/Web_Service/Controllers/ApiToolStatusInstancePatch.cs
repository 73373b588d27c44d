/*
 * Patch-body form of ApiToolStatusInstance: built from a WcfToolStatus, with a private constructor
 * Json.NET uses to deserialize it.
 */
using Newtonsoft.Json;

using ToolControlService.Web_Service.Models;

using ToolControlSystem.Wcf;


namespace ToolControlService.Web_Service.Controllers
{
    public class ApiToolStatusInstancePatch : ApiToolStatusInstance
    {
        public ApiToolStatusInstancePatch(WcfToolStatus status)
            : base(status) { }

        [JsonConstructor]
        private ApiToolStatusInstancePatch() { }
    }
}
