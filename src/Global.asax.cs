/*
 * Applies WebApiConfig.Register to the global Web API configuration once, when the application
 * starts.
 */
using System.Web;
using System.Web.Http;

namespace services.mvc.theme
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
