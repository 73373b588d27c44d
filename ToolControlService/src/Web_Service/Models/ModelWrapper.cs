using Newtonsoft.Json;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// A request body in JSON:API form: the resource under "data".
    /// </summary>
    public class ModelWrapper<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
