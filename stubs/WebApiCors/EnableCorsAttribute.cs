// Stand-in for the unserved Microsoft.AspNet.WebApi.Cors package: the CORS policy that
// HttpConfiguration.EnableCors applies to every response.
using System;
using System.Linq;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class EnableCorsAttribute : Attribute
    {
        /// <summary>
        /// Each argument is "*" or a comma-separated list.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = Split(origins);
            Headers = Split(headers);
            Methods = Split(methods);
        }

        public string[] Origins { get; }

        public string[] Headers { get; }

        public string[] Methods { get; }

        internal bool AllowsOrigin(string origin) => Origins.Contains("*") || Origins.Contains(origin, StringComparer.OrdinalIgnoreCase);

        private static string[] Split(string list) =>
            (list ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }
}
