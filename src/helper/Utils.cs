using Newtonsoft.Json;
using System.IO;
using System.Web;

namespace @global.helper
{
    public static class Utils
    {
        /// <summary>
        /// Lee un archivo JSON y lo devuelve como objeto dinámico
        /// </summary>
        public static dynamic GetObjectJson(string path)
        {
            // The non-generic overload gives Json.NET tokens, so dynamic member access works on
            // them.
            return JsonConvert.DeserializeObject(GetContentFile(path));
        }

        /// <summary>
        /// Devuelve el texto de un archivo
        /// </summary>
        public static string GetContentFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Convierte una ruta física en la ruta url relativa a la raíz de la aplicación
        /// </summary>
        public static string GetUrlPath(string path)
        {
            // The path must lie under the application root, e.g. root C:\site\ and
            // C:\site\Content\themes\forte give Content/themes/forte.
            return path.Substring(HttpRuntime.AppDomainAppPath.Length).Replace('\\', '/').Trim('/');
        }
    }
}
