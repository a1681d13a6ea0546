/*
 * Sets up Web API routing: routes declared by attributes on controllers are mapped first, then the
 * conventional api/{controller}/{id} route.
 */
using System.Web.Http;

namespace services.mvc.theme
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Rutas de atributo de ThemeController
            config.MapHttpAttributeRoutes();

            // The id segment may be left out, so api/values and api/values/5 both reach the same
            // controller.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
