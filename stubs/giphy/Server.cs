// Stand-in for the GIPHY API: a loopback HTTP server answering the requests GIFYSearch makes
// (api.giphy.com search, word-art pack, lookup by ids) and the media URLs its answers hand out.
//
// The app reaches it through http_proxy=http://127.0.0.1:PORT, so requests arrive in absolute form
// ("GET http://api.giphy.com/v1/stickers/search?... HTTP/1.1"). HttpListener cannot serve those
// while bound to loopback only: it matches the URL's host (api.giphy.com) against its prefixes and
// answers 404 itself unless the prefix is a wildcard (http://*:PORT/), which binds every interface.
// Kestrel from the shared framework accepts absolute-form targets and binds 127.0.0.1 alone, so it
// is used here, without the generic host (no configuration, logging or console lifetime).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GiphyStandIn
{
	/// <summary>
	/// The running stand-in. Routes go by path alone, whatever the Host (api.giphy.com or
	/// media.giphy.com through the proxy, or 127.0.0.1:PORT asked directly):
	/// <list type="bullet">
	/// <item>GET /v1/stickers/search and /v1/gifs/search: q, limit (default 25), offset (default 0);
	/// other parameters (api_key, rating, lang) ignored. See <see cref="Catalogue.Search"/>.</item>
	/// <item>GET /v1/stickers/packs/4797218/stickers: the word-art pack, every file tagged "wordart";
	/// paged the same way. Other pack ids: 404.</item>
	/// <item>GET /v1/gifs?ids=a,b,c: those files in the order asked, unknown ids left out; no ids: 400.</item>
	/// <item>GET /media/&lt;id&gt;/giphy.webp: the WebP file; /media/&lt;id&gt;/giphy_s.gif: its still
	/// GIF, when the catalogue has one. Both carry an ETag; a matching If-None-Match gets 304.</item>
	/// <item>Anything else: 404.</item>
	/// </list>
	/// </summary>
	public sealed class Server : IDisposable
	{
		public const string MediaHost = "media.giphy.com";
		public const int WordArtPackId = 4797218;
		public const string WordArtTag = "wordart";
		const int DefaultLimit = 25;

		/// <summary>The catalogue folder copied beside the binary.</summary>
		public static string DefaultCatalogueDir
		{
			get { return Path.Combine(AppContext.BaseDirectory, "catalogue"); }
		}

		/// <summary>The bound loopback port.</summary>
		public int Port { get; private set; }

		/// <summary>http://127.0.0.1:PORT, the value for http_proxy.</summary>
		public string ProxyUrl
		{
			get { return "http://127.0.0.1:" + Port; }
		}

		public Catalogue Catalogue { get; private set; }

		/// <summary>Called with one line per request answered ("GET url -> status"), if set.</summary>
		public Action<string> RequestLog;

		KestrelServer kestrel;

		Server()
		{
		}

		/// <summary>
		/// Loads the catalogue and starts listening on 127.0.0.1:port (0 = a free port).
		/// </summary>
		public static Server Start(string catalogueDir = null, int port = 0)
		{
			var server = new Server();
			server.Catalogue = new Catalogue(catalogueDir ?? DefaultCatalogueDir);

			var options = new KestrelServerOptions();
			options.AddServerHeader = false;
			options.Listen(IPAddress.Loopback, port);
			var transport = new SocketTransportFactory(Options.Create(new SocketTransportOptions()), NullLoggerFactory.Instance);
			server.kestrel = new KestrelServer(Options.Create(options), transport, NullLoggerFactory.Instance);
			server.kestrel.StartAsync(new Application(server), CancellationToken.None).GetAwaiter().GetResult();

			string address = server.kestrel.Features.Get<IServerAddressesFeature>().Addresses.First();
			server.Port = new Uri(address).Port;
			return server;
		}

		public void Stop()
		{
			if (kestrel != null)
			{
				kestrel.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
				kestrel.Dispose();
				kestrel = null;
			}
		}

		public void Dispose()
		{
			Stop();
		}

		public static string WebpUrl(string id)
		{
			return "http://" + MediaHost + "/media/" + id + "/giphy.webp";
		}

		public static string StillUrl(string id)
		{
			return "http://" + MediaHost + "/media/" + id + "/giphy_s.gif";
		}

		sealed class Application : IHttpApplication<HttpContext>
		{
			readonly Server server;

			public Application(Server server)
			{
				this.server = server;
			}

			public HttpContext CreateContext(IFeatureCollection contextFeatures)
			{
				return new DefaultHttpContext(contextFeatures);
			}

			public Task ProcessRequestAsync(HttpContext context)
			{
				return server.Handle(context);
			}

			public void DisposeContext(HttpContext context, Exception exception)
			{
			}
		}

		async Task Handle(HttpContext context)
		{
			HttpRequest request = context.Request;
			try
			{
				await Route(context);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("GIPHY stand-in: " + e);
				if (!context.Response.HasStarted)
				{
					context.Response.Clear();
					await Text(context, 500, "Internal Server Error");
				}
			}
			Action<string> log = RequestLog;
			if (log != null)
			{
				log(request.Method + " " + request.Scheme + "://" + request.Host + request.Path + request.QueryString + " -> " + context.Response.StatusCode);
			}
		}

		Task Route(HttpContext context)
		{
			HttpRequest request = context.Request;
			string[] seg = request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
			IQueryCollection query = request.Query;

			if (seg.Length == 3 && seg[0] == "v1" && (seg[1] == "stickers" || seg[1] == "gifs") && seg[2] == "search")
			{
				return Page(context, Catalogue.Search(query["q"]));
			}
			if (seg.Length == 5 && seg[0] == "v1" && seg[1] == "stickers" && seg[2] == "packs" && seg[4] == "stickers")
			{
				if (seg[3] != WordArtPackId.ToString())
				{
					return Text(context, 404, "Not Found");
				}
				return Page(context, Catalogue.WithTag(WordArtTag));
			}
			if (seg.Length == 2 && seg[0] == "v1" && seg[1] == "gifs")
			{
				string ids = query["ids"];
				if (string.IsNullOrWhiteSpace(ids))
				{
					return Json(context, 400, Error(400, "ids is required"));
				}
				List<CatalogueEntry> found = ids.Split(',').Select(id => Catalogue.Find(id.Trim())).Where(e => e != null).ToList();
				return Json(context, 200, Answer(found, found.Count));
			}
			if (seg.Length == 3 && seg[0] == "media")
			{
				CatalogueEntry e = Catalogue.Find(seg[1]);
				if (e != null && seg[2] == "giphy.webp")
				{
					return Media(context, e.Webp, e.WebpETag, "image/webp");
				}
				if (e != null && e.Still != null && seg[2] == "giphy_s.gif")
				{
					return Media(context, e.Still, e.StillETag, "image/gif");
				}
			}
			return Text(context, 404, "Not Found");
		}

		/// <summary>A search-style answer: offset/limit applied, total_count the whole match count.</summary>
		Task Page(HttpContext context, List<CatalogueEntry> matches)
		{
			int limit = IntParam(context.Request.Query["limit"], DefaultLimit);
			int offset = IntParam(context.Request.Query["offset"], 0);
			if (limit <= 0)
			{
				limit = DefaultLimit;
			}
			if (offset < 0)
			{
				offset = 0;
			}
			List<CatalogueEntry> page = matches.Skip(offset).Take(limit).ToList();
			return Json(context, 200, Answer(page, matches.Count));
		}

		static int IntParam(string value, int fallback)
		{
			int n;
			return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) ? n : fallback;
		}

		/// <summary>
		/// The answer body, in GIPHY's shape with the fields the app reads: {data: [...], pagination:
		/// {total_count}, meta: {status, msg}}. Sizes are JSON numbers (the client's fields are ints).
		/// </summary>
		static byte[] Answer(List<CatalogueEntry> page, int total)
		{
			var stream = new MemoryStream();
			using (var w = new Utf8JsonWriter(stream))
			{
				w.WriteStartObject();
				w.WriteStartArray("data");
				foreach (CatalogueEntry e in page)
				{
					WriteObject(w, e);
				}
				w.WriteEndArray();
				w.WriteStartObject("pagination");
				w.WriteNumber("total_count", total);
				w.WriteEndObject();
				w.WriteStartObject("meta");
				w.WriteNumber("status", 200);
				w.WriteString("msg", "OK");
				w.WriteEndObject();
				w.WriteEndObject();
			}
			return stream.ToArray();
		}

		static void WriteObject(Utf8JsonWriter w, CatalogueEntry e)
		{
			w.WriteStartObject();
			w.WriteString("id", e.Id);
			w.WriteString("username", e.Author);
			w.WriteString("source_tld", "");
			w.WriteStartObject("user");
			w.WriteString("username", e.Author);
			w.WriteEndObject();
			w.WriteStartObject("images");
			w.WriteStartObject("original");
			w.WriteString("url", WebpUrl(e.Id));
			w.WriteNumber("width", e.Width);
			w.WriteNumber("height", e.Height);
			w.WriteString("webp", WebpUrl(e.Id));
			w.WriteNumber("webp_size", e.Webp.Length);
			w.WriteEndObject();
			if (e.Still != null)
			{
				w.WriteStartObject("fixed_height_still");
				w.WriteString("url", StillUrl(e.Id));
				w.WriteNumber("width", e.StillWidth);
				w.WriteNumber("height", e.StillHeight);
				w.WriteEndObject();
			}
			w.WriteEndObject();
			w.WriteEndObject();
		}

		static byte[] Error(int status, string message)
		{
			var stream = new MemoryStream();
			using (var w = new Utf8JsonWriter(stream))
			{
				w.WriteStartObject();
				w.WriteStartArray("data");
				w.WriteEndArray();
				w.WriteStartObject("meta");
				w.WriteNumber("status", status);
				w.WriteString("msg", message);
				w.WriteEndObject();
				w.WriteEndObject();
			}
			return stream.ToArray();
		}

		static Task Media(HttpContext context, byte[] body, string etag, string contentType)
		{
			context.Response.Headers["ETag"] = etag;
			if (context.Request.Headers["If-None-Match"] == etag)
			{
				context.Response.StatusCode = 304;
				return Task.CompletedTask;
			}
			return Send(context, 200, contentType, body);
		}

		static Task Json(HttpContext context, int status, byte[] body)
		{
			return Send(context, status, "application/json; charset=utf-8", body);
		}

		static Task Text(HttpContext context, int status, string text)
		{
			return Send(context, status, "text/plain; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(text + "\n"));
		}

		static Task Send(HttpContext context, int status, string contentType, byte[] body)
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.ContentLength = body.Length;
			return context.Response.Body.WriteAsync(body, 0, body.Length);
		}
	}
}
