/*
 * Starts a self-hosted ASP.NET Web API server on localhost under /api, with open CORS and a single
 * route in which two ids are optional. In that route /api/tools/5/7 gives controller "tools", id 5
 * and id2 7, and /api/tools alone also matches. Responses are JSON that leaves out null
 * properties. The constructor returns only after the server has opened.
 */
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.SelfHost;
using Newtonsoft.Json;
using Common;

namespace ToolControlService {
    public class WebService {
        public const string AuthorizationHeaderType = "Token";
        /// <summary>
        /// MaxReceivedMessageSize caps incoming messages at 40,000,000 bytes.
        /// </summary>
        public WebService(int port, bool useHttps) {
            // Specify the URI to be used
            var config = new HttpSelfHostConfiguration(
                useHttps
                    ? $"https://localhost:{port}/api"
                    : $"http://localhost:{port}/api") {MaxReceivedMessageSize = 40000000};

            // Enable Cross-Origin-Request-Sharing
            var cors = new EnableCorsAttribute("*", "*", "*");              
            // Allows any origin, any header and any method.
            config.EnableCors(cors);

            // Set Routes
            config.Routes.MapHttpRoute(
                name: "DefaultApiWithId",
                routeTemplate: "{controller}/{id}/{id2}",
                defaults: new { id = RouteParameter.Optional, id2 = RouteParameter.Optional }                
            );

            // Answer text/html requests with JSON
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
            // Support Standard Responses for Content-Type: JSON
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));
            
            // Properties whose value is null are left out of JSON responses instead of being
            // written as null.
            config.Formatters.JsonFormatter.SerializerSettings = new JsonSerializerSettings() {
                NullValueHandling = NullValueHandling.Ignore,
            };

            Log.Write($"Web Service Port: {port}");
            // Blocks until the listener is open, so a bind failure surfaces from the constructor
            // wrapped in an AggregateException; the server object is not kept.
            new HttpSelfHostServer(config).OpenAsync().Wait();
        }
    }
}
