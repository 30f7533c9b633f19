// Stand-in for the ad servers that the SynoRen SDK and wellaLin call (ads.adserver.example,
// cvt.adserver.example, ads.example): an ASP.NET Core server on 127.0.0.1 that the process's HTTP
// proxy points at, so the code keeps its own hosts. It answers from inventory.json, keyed by apid:
// /getAd.php5 gives the apid's banner (or, for a full-screen ad type, its video ad when it has
// one, else its interstitial), an unknown apid an empty answer (no fill); /creative/FILE a file of
// the creatives folder (video ads, their video and button images); /track/... an empty OK; /appConfigServlet the apid's handshake; /handleConversion
// an empty OK; /click/NAME a 302 to /redirect/NAME and that a 302 to the click's target; any URL
// listed under "pages" that page. Every answer carries an exact content type and a Content-Length;
// each request line is logged and kept in Requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AdServer
{
    public sealed class AdServer : IDisposable
    {
        private readonly WebApplication app;
        private readonly JsonObject inventory;
        private readonly List<Uri> requests = new List<Uri>();

        private AdServer(string inventoryPath)
        {
            inventory = (JsonObject)JsonNode.Parse(File.ReadAllText(inventoryPath));
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            app = builder.Build();
            app.Run(Answer);
        }

        /// <summary>Starts the server with the inventory beside this assembly, or the given one.</summary>
        public static AdServer Start(string inventoryPath = null)
        {
            AdServer server = new AdServer(inventoryPath ?? Path.Combine(AppContext.BaseDirectory, "inventory.json"));
            server.app.StartAsync().GetAwaiter().GetResult();
            return server;
        }

        /// <summary>Where the server listens, for the process's HTTP proxy.</summary>
        public Uri Address
        {
            get { return new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()); }
        }

        /// <summary>Every URL asked so far, in order.</summary>
        public Uri[] Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        private async Task Answer(HttpContext context)
        {
            HttpRequest request = context.Request;
            Uri url = new Uri("http://" + request.Host + request.Path + request.QueryString);
            lock (requests)
                requests.Add(url);
            Console.WriteLine("ad server: " + request.Method + " " + url);

            string path = request.Path.Value;
            string apid = request.Query["sdkapid"].FirstOrDefault() ?? request.Query["apid"].FirstOrDefault();
            JsonObject ad = apid == null ? null : inventory["ads"][apid] as JsonObject;
            string page = url.GetLeftPart(UriPartial.Path);
            bool fullScreen = ((string)request.Query["adtype"] ?? "").StartsWith("MMFullScreen");
            if (path == "/getAd.php5" && ad != null && ad["video"] != null && fullScreen)
                await SendFile(context, (string)ad["video"]);
            else if (path == "/getAd.php5")
            {
                string html = ad == null ? "" : (string)ad[fullScreen ? "interstitial" : "banner"] ?? "";
                await Send(context, ad == null ? "text/html" : (string)ad["contentType"] ?? "text/html", html);
            }
            else if (path == "/appConfigServlet")
                await Send(context, "application/json", ad == null || ad["handshake"] == null ? "" : ad["handshake"].ToJsonString());
            else if (path.StartsWith("/creative/"))
                await SendFile(context, path.Substring("/creative/".Length));
            else if (path == "/handleConversion" || path.StartsWith("/track/"))
                await Send(context, "text/html", "");
            else if (path.StartsWith("/click/") || path.StartsWith("/redirect/"))
            {
                string name = path.Substring(path.IndexOf('/', 1) + 1);
                context.Response.StatusCode = 302;
                context.Response.Headers.Location = path.StartsWith("/click/")
                    ? "http://ads.adserver.example/redirect/" + name
                    : (string)inventory["clicks"][name];
                await Send(context, "text/html", "");
            }
            else if (inventory["pages"][page] != null)
                await Send(context, "text/html", (string)inventory["pages"][page]);
            else
            {
                context.Response.StatusCode = 404;
                await Send(context, "text/html", "");
            }
        }

        /// <summary>A file of the creatives folder: a video ad (JSON), its video or a button image.</summary>
        private static Task SendFile(HttpContext context, string name)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "creatives", Path.GetFileName(name));
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return Send(context, "text/html", new byte[0]);
            }
            string type = name.EndsWith(".json") ? "application/json" : name.EndsWith(".mp4") ? "video/mp4" : "image/png";
            return Send(context, type, File.ReadAllBytes(file));
        }

        private static Task Send(HttpContext context, string contentType, string body)
        {
            return Send(context, contentType, Encoding.UTF8.GetBytes(body));
        }

        private static Task Send(HttpContext context, string contentType, byte[] bytes)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength = bytes.Length;
            return context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
