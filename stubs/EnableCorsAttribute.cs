// Stand-in for EnableCorsAttribute of the NuGet package Microsoft.AspNet.WebApi.Cors, which no
// registry here serves: only the constructor the controllers call. A request that carries an
// Origin header gets Access-Control-Allow-Origin on its answer when origins allows it.
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    public class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string origins;

        /// <summary>
        /// Ignores headers and methods, which the library checks in preflight requests.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins;
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            var response = actionExecutedContext.Response;
            IEnumerable<string> values;
            if (response == null || !actionExecutedContext.Request.Headers.TryGetValues("Origin", out values))
                return;

            string origin = values.First();
            if (origins == "*")
                response.Headers.Add("Access-Control-Allow-Origin", "*");
            else if (origins.Split(',').Select(o => o.Trim()).Contains(origin))
                response.Headers.Add("Access-Control-Allow-Origin", origin);
        }
    }
}
