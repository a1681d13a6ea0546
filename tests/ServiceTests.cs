/*
 * Integration tests that launch the service as a separate process through its start script and
 * check its JSON answers over HTTP. Service is an xUnit class fixture, so every test in
 * ServiceTests shares one running instance, and Dispose stops it after them. Expected bodies are
 * read from files under src/Content. Theme and view failures are reported inside a 200 response
 * through a status field. Compression and cross-origin headers are checked on the raw response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace services.mvc.theme.Tests
{
    /// <summary>
    /// Starts the service with the README's command (./start PORT) on a free loopback port, and stops it.
    /// </summary>
    public class Service : IDisposable
    {
        public readonly string Root;
        public readonly string Url;
        public readonly HttpClient Client = new HttpClient();
        private readonly Process start;

        public Service()
        {
            Root = AppContext.BaseDirectory;
            // Walks up from the test binary folder until it finds a directory holding a file named
            // start. If it reaches the filesystem root without finding one, GetDirectoryName
            // returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(Root, "start")))
                Root = Path.GetDirectoryName(Root);

            // Binding to port 0 makes the operating system pick a free loopback port. The listener
            // is stopped so the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";

            start = Process.Start(new ProcessStartInfo(Path.Combine(Root, "start"), port.ToString()) { WorkingDirectory = Root });
            // Polls every half second for up to two minutes and stops early if the script exits.
            // If the deadline passes, the constructor simply returns, and the tests then fail on
            // their own requests.
            for (var deadline = DateTime.Now.AddMinutes(2); DateTime.Now < deadline && !start.HasExited; Thread.Sleep(500))
            {
                try
                {
                    // A 502 Bad Gateway keeps the loop waiting, and any other status ends it. A
                    // refused connection surfaces from .Result as an AggregateException, which is
                    // swallowed so polling continues.
                    if (Client.GetAsync(Url).Result.StatusCode != HttpStatusCode.BadGateway)
                        break;
                }
                catch (AggregateException)
                {
                }
            }
        }

        /// <summary>
        /// Asserts HTTP 200 before parsing, so callers check failures through the JSON status
        /// field, not the HTTP code.
        /// </summary>
        public JsonElement Get(string path, string referer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Url + path);
            if (referer != null)
                request.Headers.Add("Referer", referer);
            var response = Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
        }

        /// <summary>
        /// Paths are relative to src/Content under the folder found by the constructor.
        /// </summary>
        public string Text(string file) => File.ReadAllText(Path.Combine(Root, "src", "Content", file));

        public void Dispose()
        {
            // SIGTERM lets the start script stop Mono and nginx and remove its temporary folder
            Process.Start("kill", start.Id.ToString()).WaitForExit();
            // kill only sends the signal, so this second wait holds Dispose until the script has
            // finished its own shutdown.
            start.WaitForExit();
        }
    }

    public class ServiceTests : IClassFixture<Service>
    {
        private readonly Service service;

        public ServiceTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void ThemeLayoutGivesItsTextAndSettings()
        {
            var theme = service.Get("/api/Theme/forte/main");

            Assert.Equal(service.Text("themes/forte/main.html"), theme.GetProperty("content").GetString());
            Assert.Equal(200, theme.GetProperty("status").GetInt32());
            Assert.Equal(service.Url + "/Content/themes/forte", theme.GetProperty("path").GetString());
            Assert.Equal("http://localhost/css/", theme.GetProperty("freetext").GetString());
            Assert.Equal("http://localhost/collect.js", theme.GetProperty("collectjs").GetString());
            // With no Referer header sent, the answer's referer equals the service's own base URL.
            Assert.Equal(service.Url, theme.GetProperty("referer").GetString());
        }

        [Fact]
        public void ThemeLayoutBranches()
        {
            // The v1 prefix reaches the same action as api. An unknown layout of a known theme
            // falls back to notfound.html and still reports status 200.
            var missing = service.Get("/v1/Theme/forte/nosuch", referer: "http://front.example/page");
            Assert.Equal(service.Text("themes/forte/notfound.html"), missing.GetProperty("content").GetString());
            Assert.Equal(200, missing.GetProperty("status").GetInt32());
            Assert.Equal("http://front.example/page", missing.GetProperty("referer").GetString());

            // a name found only in the theme's folder path or inside another file's name is no layout
            foreach (var partial in new[] { "forte", "ai" })
                Assert.Equal(missing.GetProperty("content").GetString(), service.Get("/api/Theme/forte/" + partial).GetProperty("content").GetString());

            // An unknown theme gives status 400 in the body, while the HTTP answer is still 200,
            // since Get asserts it.
            var unknown = service.Get("/api/Theme/nosuch/main");
            Assert.Equal(400, unknown.GetProperty("status").GetInt32());
            Assert.Contains("La plantilla [nosuch] no existe", unknown.GetProperty("content").GetString());
        }

        [Fact]
        public void ViewPackageGivesItsHtmlAndFiles()
        {
            var view = service.Get("/api/Theme/home");

            Assert.Equal(service.Text("views/home/home.html"), view.GetProperty("content").GetString());
            Assert.Equal(200, view.GetProperty("status").GetInt32());
            // css and js each hold exactly one entry. That entry begins with @ and the absolute
            // file URL and carries a ?v= query.
            Assert.StartsWith($"@{service.Url}/Content/views/home/home.css?v=", Assert.Single(view.GetProperty("css").EnumerateArray()).GetString());
            Assert.StartsWith($"@{service.Url}/Content/views/home/home.js?v=", Assert.Single(view.GetProperty("js").EnumerateArray()).GetString());

            var unknown = service.Get("/v1/Theme/nosuch");
            Assert.Equal(400, unknown.GetProperty("status").GetInt32());
            Assert.Contains("El paquete de vista [nosuch] no existe", unknown.GetProperty("content").GetString());
        }

        [Fact]
        public void AnswersAreCompressedAndCrossOrigin()
        {
            // Fetched without Accept-Encoding, so this is the uncompressed text that each
            // decompressed body must match.
            string plain = service.Client.GetStringAsync(service.Url + "/api/Theme/home").Result;

            foreach (var encoding in new[] { "gzip", "deflate" })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, service.Url + "/api/Theme/home");
                request.Headers.Add("Accept-Encoding", encoding);
                request.Headers.Add("Origin", "http://front.example");
                var response = service.Client.SendAsync(request).Result;

                Assert.Equal(encoding, Assert.Single(response.Content.Headers.ContentEncoding));
                // The Origin sent is a specific host, yet the answer allows "*".
                Assert.Equal("*", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
                var body = response.Content.ReadAsStream();
                using var unpacked = encoding == "gzip" ? (Stream)new GZipStream(body, CompressionMode.Decompress) : new DeflateStream(body, CompressionMode.Decompress);
                Assert.Equal(plain, new StreamReader(unpacked).ReadToEnd());
            }

            // Without Accept-Encoding or Origin, the answer carries neither Content-Encoding nor
            // Access-Control-Allow-Origin.
            var uncompressed = service.Client.GetAsync(service.Url + "/api/Theme/home").Result;
            Assert.Empty(uncompressed.Content.Headers.ContentEncoding);
            Assert.False(uncompressed.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void ValuesSample()
        {
            // These go through the conventional route, not attribute routes. DELETE answers 204 No
            // Content.
            Assert.Equal("[\"value1\",\"value2\"]", service.Client.GetStringAsync(service.Url + "/api/values").Result);
            Assert.Equal("\"value\"", service.Client.GetStringAsync(service.Url + "/api/values/5").Result);
            Assert.Equal(HttpStatusCode.NoContent, service.Client.DeleteAsync(service.Url + "/api/values/5").Result.StatusCode);
        }
    }
}
