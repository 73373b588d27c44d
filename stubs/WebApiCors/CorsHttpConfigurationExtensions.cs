// Stand-in for the unserved Microsoft.AspNet.WebApi.Cors package: EnableCors installs a message
// handler that answers preflight requests and adds the CORS headers to responses.
namespace System.Web.Http.Cors
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration, EnableCorsAttribute defaultPolicy)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(defaultPolicy));
        }
    }
}
