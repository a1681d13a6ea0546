using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using @global.helper;
using @global.helper.Api;


namespace services.mvc.theme.Controllers
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    [CompressApi]
    public class ThemeController : ApiController
    {
        // GET api/Theme/{theme}/{layout}
        [Route("api/Theme/{theme}/{layout}")]
        [Route("v1/Theme/{theme}/{layout}")]
        public IHttpActionResult Get(string theme, string layout)
        {
            var settings = new JsonSerializerSettings
            {
                StringEscapeHandling = StringEscapeHandling.EscapeHtml
            };

            // Lookup failures never escape; they come back inside the object with status 400.
            dynamic data = GetTheme(theme, layout);
            return Json(data, settings);
        }

        // GET api/Theme/{view}
        [Route("api/Theme/{view}")]
        [Route("v1/Theme/{view}")]
        public IHttpActionResult Get(string view)
        {
            var settings = new JsonSerializerSettings
            {
                StringEscapeHandling = StringEscapeHandling.EscapeHtml
            };

            dynamic data = GetView(view);
            return Json(data, settings);
        }

        #region Métodos

        /// <summary>
        /// Processus qui permet de obtenir l'objet de la vue
        /// </summary>
        /// <param name="view">Nom du paquet de vue</param>
        /// <returns>Return our objet view config</returns>
        /// <example>
        /// Ejemple op herec en webservice en producción:
        /// <code>
        /// http://back.example:8080/api/Theme/forte
        /// </code>
        /// JSON
        /// <code>
        /// {
        /// 	"content":"<div class=\"ui container\" ng-view>\n<\/div>\n<div ng-include=\"'header.html'\"><\/div>\n",
        /// 	"path":"http://203.0.113.11:81/theme",
        /// 	"referer":"http://203.0.113.11/",
        /// 	"status":200,
        /// 	"error":"",
        /// 	"css":[
        /// 		"@http://203.0.113.11:81/theme/themes/forte/theme.min.css?v=21012019114241",
        /// 		"@http://203.0.113.11:81/theme/themes/forte/header.min.css?v=21012019114241"
        /// 		],
        /// 	"js":[
        /// 		"@http://203.0.113.11:81/theme/themes/forte/js/theme.min.js?v=21012019114241",
        /// 		"@http://203.0.113.11:81/theme/themes/forte/js/header.min.js?v=21012019114241"
        /// 		]
        /// }
        /// </code>
        /// </example>
        private dynamic GetView(string view)
        {

            // Código de respuesta en la petición actual
            int status = 200;
            string error = "";

            string filePathGlobalJson = HttpContext.Current.Server.MapPath("~/Content/global.json");
            dynamic themeUrlConfig = Utils.GetObjectJson(filePathGlobalJson);

            //se optiene la url del servicio Theme
            string themePath = "";                        
            
            // Contenido de la vista actual
            string layoutContent = "";

            string serviceUrlServer = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) ;

            var referer = serviceUrlServer;
            // Without a Referer header the service's own authority is reported instead.
            if (HttpContext.Current.Request.Headers.AllKeys.Contains("Referer"))
            {                
                referer = HttpContext.Current.Request.Headers["Referer"];
            }

            //listado de urls del css y js de la vista correspondiente
            List<String> jsFiles = new List<String>();
            List<String> cssFiles = new List<String>();

            try
            {
                    string filePathThemes = themeUrlConfig.views;

                    // obtenemos la ruta o directorio actual de todos las vistas y sus carpetas files
                    string[] currentViewDirectories = Directory.GetDirectories(HttpContext.Current.Server.MapPath(filePathThemes));
                    // If the views folder is missing, GetDirectories throws first, themePath stays
                    // empty and path ends in a bare "/".
                    themePath = Utils.GetUrlPath(HttpContext.Current.Server.MapPath(filePathThemes));

                    foreach (string dir in currentViewDirectories)
                    {
                        string[] arrayFile = Directory.GetFiles(dir);

                        // obtenemos cada archivo dentro de cada directorio o ruta de los view
                        foreach (string fileDirectoryViews in arrayFile)
                        {
                            // Matching ignores case and extension and scans every subdirectory, so
                            // header.html, header.js and header.css are all collected, and
                            // same-named files in several directories are concatenated.
                            if(Path.GetFileNameWithoutExtension(fileDirectoryViews).ToLower() == view.ToLower())
                            {
                                FileInfo file = new FileInfo(fileDirectoryViews);

                                // En caso de ser el layout buscado entonces obtenemos los datos para procesar el contenido
                                if (fileDirectoryViews.ToLower().Contains(".html") || fileDirectoryViews.ToLower().Contains(".cshtml"))
                                    layoutContent += Utils.GetContentFile(fileDirectoryViews);
  
                                //jsFiles              
                                if (fileDirectoryViews.ToLower().Contains(".js"))
                                    jsFiles.Add(string.Format("@{0}/{1}?v={2}", serviceUrlServer, Utils.GetUrlPath(fileDirectoryViews), file.LastWriteTime.ToString("ddMMyyyyHHmmss")));
   

                                //cssFiles                                
                                if (fileDirectoryViews.ToLower().Contains(".css"))
                                    cssFiles.Add(string.Format("@{0}/{1}?v={2}", serviceUrlServer, Utils.GetUrlPath(fileDirectoryViews), file.LastWriteTime.ToString("ddMMyyyyHHmmss")));                                                              

                            }                            
                        }
                    }


                // No se encuentra el layout para la plantilla actual
                if (layoutContent.Length==0)
                {
                    // Only markup counts: a package with matching .js or .css files but no
                    // .html/.cshtml still fails, though the lists already filled are returned.
                    throw new Exception(string.Format("El paquete de vista [{0}] no existe en el catálogo.", view));
                }
            }
            catch (Exception ex)
            {
                // The message contains the requested name, so it is HTML-encoded before being
                // wrapped as markup. The 400 is only in the body; Json() still answers HTTP 200.
                layoutContent = string.Format("<p>{0}</p>", HttpUtility.HtmlEncode(ex.Message));
                error = ex.StackTrace;
                status = 400;
            }

            return new
            {
                content = layoutContent,
                path = string.Format("{0}/{1}",serviceUrlServer, themePath),
                referer = referer,
                status = status,
                error = error,
                css = cssFiles,
                js = jsFiles
            };
        }


        /// <summary>
        /// Processus qui permet de obtenir l'objet du thème
        /// </summary>
        /// <remarks>Les posibles value de <c>theme</c> sont: <c>forte</c></remarks>
        /// <param name="theme">Theme objet peut prendre cette valeur : <c>forte</c></param>
        /// <param name="layout">Parameter object of this function</param>
        /// <returns>Return our objet theme config</returns>
        private dynamic GetTheme(string theme, string layout)
        {
            
            // Código de respuesta en la petición actual
            int status = 200;
            string error = "";

            string filePathGlobalJson = HttpContext.Current.Server.MapPath("~/Content/global.json");
            dynamic themeUrlConfig = Utils.GetObjectJson(filePathGlobalJson);

            //se optiene la url del servicio Theme
            string serviceUrlServer = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);                      

            string themePath = "";            

            string urlFreeText = "";

            string urlServiceCollectJs = "";
                        
            // Contenido del layout actual
            string layoutContent = "";


            var referer = serviceUrlServer;
            if (HttpContext.Current.Request.Headers.AllKeys.Contains("Referer"))
            {
                referer = HttpContext.Current.Request.Headers["Referer"];
            }

            try
            {
                bool existThemeInCatalog = false;
                bool layoutInThemeExist = false;
                String filePathThemes = "";
                String noFoundLayout = "";
                string noFoundContent = "";

                // Both settings are optional; when absent, freetext and collectjs are returned as
                // empty strings.
                if (ConfigurationManager.AppSettings.AllKeys.Contains("serviceCss"))
                    urlFreeText = ConfigurationManager.AppSettings["serviceCss"];

                if (ConfigurationManager.AppSettings.AllKeys.Contains("serviceJs"))
                    urlServiceCollectJs = ConfigurationManager.AppSettings["serviceJs"];

                // Buscamos si existe el theme dentro de ese catalogo
                foreach (var configTheme in themeUrlConfig.theme)
                {
                    // Theme names are compared exactly, including case, and the first matching
                    // entry wins.
                    string nameConfigTheme = configTheme.Name;
                    if (nameConfigTheme == theme)
                    {
                        // Obtenemos el nodo de la propiedad de value
                        dynamic nameConfigThemeValue = configTheme.Value;

                        // De este se obtenemos la ruta del theme actual dentro del catalagoServices
                        filePathThemes = nameConfigThemeValue.path;

                        // Obtenemos el nombre del layout que se muestra cuando no se encuentra el buscado
                        noFoundLayout = nameConfigThemeValue.noFound;

                        existThemeInCatalog = true;
                        break;
                    }
                }

                

                // El theme existe
                if (existThemeInCatalog)
                {
                    // obtenemos todos los archivos del directorio del theme
                    string[] themeFiles = Directory.GetFiles(HttpContext.Current.Server.MapPath(filePathThemes));

                    // obtenemos cada archivo dentro de cada directorio o ruta de los layout
                    foreach (string file in themeFiles)
                    {
                        // Aqui vemos si el archivo el layout que se pretende mostar si es asi 
                        // entonces obtenemos el contenido de esa plantilla para mostrar 
                        if (noFoundLayout.Length > 0 && file.Contains(noFoundLayout))
                        {
                            // Obtenemos el contenido del layout que hay que mostrar 
                            noFoundContent = Utils.GetContentFile(file);

                            
                        }

                        

                        // Aqui vemos si el archivo o layout es el mismo que se pretende mostar si es asi 
                        // entonces lo obtenemos y ya tenemos todos los datos confirmados para mostrar
                        if (Path.GetFileNameWithoutExtension(file) == layout)
                        {
                            // Obtenemos el contenido del layout actual 
                            layoutContent = Utils.GetContentFile(file);
                            layoutInThemeExist = true;
                        }
                    }

                    // Si no se encuentra el layout y hay una ruta confifurada para el Not Found la seteamos
                    if (!layoutInThemeExist && noFoundLayout.Length>0)
                    {
                        layoutInThemeExist = true;
                        layoutContent = noFoundContent;
                    }

                    // Only reached when the theme exists and its directory could be listed;
                    // otherwise path ends in "/".
                    themePath = Utils.GetUrlPath(HttpContext.Current.Server.MapPath(filePathThemes));

                    // No se encuentra el layout para la plantilla actual
                    if (!layoutInThemeExist)
                    {
                        throw new Exception(string.Format("El Layout [{1}] de la plantilla [{0}] no existe en el catálogo.", theme, layout));
                    }
                }
                else
                {
                    throw new Exception(string.Format("La plantilla [{0}] no existe en el catálogo.", theme));
                }
            }
            catch (Exception ex)
            {
                layoutContent = string.Format("<p>{0}</p>", HttpUtility.HtmlEncode(ex.Message));
                error = ex.StackTrace;
                status = 400;
            }

            return new
            {
                content = layoutContent,
                path = string.Format("{0}/{1}", serviceUrlServer, themePath),
                freetext = urlFreeText,
                collectjs = urlServiceCollectJs,
                referer = referer,
                status = status,
                error = error,
            };
        }

        #endregion
    }
}
