/*
 * An action filter that runs after an action and replaces the response body with a gzip or deflate
 * compressed copy, but only when the request accepts one of them. The original content type is
 * kept, and the chosen encoding is named in Content-Encoding.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Filters;

namespace @global.helper.Api
{
    /// <summary>
    /// Comprime la respuesta con gzip o deflate cuando la petición lo acepta
    /// </summary>
    public class CompressApiAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            var response = actionExecutedContext.Response;
            // The first of gzip or deflate in header order wins, so "deflate, gzip" gives deflate.
            // Values are lowercased before they are compared.
            string encoding = actionExecutedContext.Request.Headers.AcceptEncoding
                .Select(e => e.Value.ToLower())
                .FirstOrDefault(e => e == "gzip" || e == "deflate");

            if (response == null || response.Content == null || encoding == null)
                return;

            byte[] body = response.Content.ReadAsByteArrayAsync().Result;
            var output = new MemoryStream();
            // The compressing stream must be closed before output.ToArray(), because it writes its
            // final block on dispose. Reading the array earlier would give a truncated body.
            using (Stream zip = encoding == "gzip"
                ? (Stream)new GZipStream(output, CompressionMode.Compress)
                : new DeflateStream(output, CompressionMode.Compress))
            {
                zip.Write(body, 0, body.Length);
            }

            var content = new ByteArrayContent(output.ToArray());
            content.Headers.ContentType = response.Content.Headers.ContentType;
            content.Headers.ContentEncoding.Add(encoding);
            response.Content = content;
        }
    }
}
