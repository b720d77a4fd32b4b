// Stand-in for the Unity engine: UnityWebRequest over HttpClient (through the http_proxy setting), file:// and plain paths read from disk.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; internal set; }
	}

	/// <summary>
	/// The transfer runs on a background task; what it learns (status and headers, body pieces, the end)
	/// is queued and applied on the main thread, before Update each frame or when isDone is asked, so
	/// the download handler's callbacks run on the main thread as in Unity.
	/// </summary>
	public class UnityWebRequest : IDisposable
	{
		public const string kHttpVerbGET = "GET";

		static readonly List<UnityWebRequest> active = new List<UnityWebRequest>();
		static HttpClient client;

		readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();
		readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> responseHeaders;
		CancellationTokenSource cancel;
		UnityWebRequestAsyncOperation operation;
		string reasonPhrase;
		bool done, pumping;

		/// <summary>
		/// url, method and downloadHandler can still be set after SendWebRequest here, unlike
		/// Unity, which throws InvalidOperationException once the request has been sent.
		/// </summary>
		public string url { get; set; }
		public string method { get; set; } = kHttpVerbGET;
		/// <summary>Seconds; 0 waits for ever.</summary>
		public int timeout { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public bool disposeDownloadHandlerOnDispose { get; set; } = true;
		public long responseCode { get; private set; }
		public string error { get; private set; }
		public bool isNetworkError { get; private set; }
		public ulong downloadedBytes { get; private set; }

		public bool isHttpError
		{
			get { return !isNetworkError && responseCode >= 400; }
		}

		public bool isDone
		{
			get
			{
				Pump();
				return done;
			}
		}

		static UnityWebRequest()
		{
			Host.PreUpdate += () =>
			{
				foreach (var r in Active())
					r.Pump();
			};
			Host.Resetting += () =>
			{
				foreach (var r in Active())
					r.Abort();
			};
		}

		static UnityWebRequest[] Active()
		{
			lock (active)
				return active.ToArray();
		}

		public UnityWebRequest(string url, string method)
		{
			this.url = url;
			this.method = method;
		}

		public static UnityWebRequest Get(string uri)
		{
			return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
		}

		public static string EscapeURL(string s)
		{
			return s == null ? null : WebUtility.UrlEncode(s);
		}

		/// <summary>
		/// An empty name or a null value is stored without a check, unlike Unity, which throws
		/// ArgumentException for a null or empty name or a null value.
		/// </summary>
		public void SetRequestHeader(string name, string value)
		{
			if (operation != null)
				throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
			requestHeaders[name] = value;
		}

		public string GetResponseHeader(string name)
		{
			Pump();
			return responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
		}

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			if (operation != null)
				throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin a new request");
			operation = new UnityWebRequestAsyncOperation { webRequest = this };
			operation.doneWhen = () => isDone;
			cancel = new CancellationTokenSource();
			if (timeout > 0)
				cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
			lock (active)
				active.Add(this);
			var token = cancel.Token;
			if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
				Task.Run(() => Fetch(uri, token));
			else
				Task.Run(() => ReadFile(url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url, token));
			return operation;
		}

		public void Abort()
		{
			if (operation == null || done)
				return;
			cancel.Cancel();
			Finish("Request aborted");
		}

		public void Dispose()
		{
			Abort();
			if (disposeDownloadHandlerOnDispose)
				downloadHandler?.Dispose();
		}

		/// <summary>Applies on the main thread what the transfer has queued.</summary>
		void Pump()
		{
			if (pumping)
				return;
			pumping = true;
			try
			{
				while (!done && pending.TryDequeue(out var step))
				{
					try
					{
						step();
					}
					catch (Exception e)
					{
						Debug.LogException(e);
					}
				}
			}
			finally
			{
				pumping = false;
			}
		}

		void Finish(string failure)
		{
			if (done)
				return;
			if (failure != null)
			{
				error = failure;
				isNetworkError = true;
				responseCode = 0;
			}
			else
			{
				if (responseCode >= 400)
					error = "HTTP/1.1 " + responseCode + " " + reasonPhrase;
				downloadHandler?.Complete();
			}
			done = true;
			lock (active)
				active.Remove(this);
		}

		void Headers(long code, string reason, Dictionary<string, string> headers)
		{
			pending.Enqueue(() =>
			{
				responseCode = code;
				reasonPhrase = reason;
				responseHeaders = headers;
			});
		}

		void Body(byte[] chunk)
		{
			pending.Enqueue(() =>
			{
				downloadedBytes += (ulong)chunk.Length;
				var handler = downloadHandler;
				if (handler == null)
					return;
				var buffer = handler.Buffer;
				for (int at = 0; at < chunk.Length && !done;)
				{
					int n = buffer == null ? chunk.Length : Math.Min(buffer.Length, chunk.Length - at);
					if (buffer != null)
						Array.Copy(chunk, at, buffer, 0, n);
					if (!handler.Receive(buffer ?? chunk, n))
					{
						cancel.Cancel();
						Finish("Request aborted");
					}
					at += n;
				}
			});
		}

		void End(string failure)
		{
			pending.Enqueue(() => Finish(failure));
		}

		async Task ReadFile(string path, CancellationToken token)
		{
			byte[] bytes;
			try
			{
				bytes = await File.ReadAllBytesAsync(path, token);
			}
			catch (Exception)
			{
				End("Cannot connect to destination host");
				return;
			}
			Headers(200, "OK", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = bytes.Length.ToString() });
			if (bytes.Length > 0)
				Body(bytes);
			End(null);
		}

		async Task Fetch(Uri uri, CancellationToken token)
		{
			try
			{
				var message = new HttpRequestMessage(new HttpMethod(method), uri);
				foreach (var h in requestHeaders)
					message.Headers.TryAddWithoutValidation(h.Key, h.Value);
				using (var response = await Client().SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token))
				{
					var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					foreach (var h in response.Headers.Concat(response.Content.Headers))
						headers[h.Key] = string.Join(", ", h.Value);
					Headers((long)response.StatusCode, response.ReasonPhrase, headers);
					using (var stream = await response.Content.ReadAsStreamAsync(token))
					{
						var buffer = new byte[64 * 1024];
						int n;
						while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
							Body(buffer.AsSpan(0, n).ToArray());
					}
				}
				End(null);
			}
			catch (OperationCanceledException)
			{
				End(done ? null : "Request timeout");
			}
			catch (HttpRequestException e) when (e.InnerException is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.TryAgain))
			{
				End("Cannot resolve destination host");
			}
			catch (HttpRequestException)
			{
				End("Cannot connect to destination host");
			}
			catch (Exception e)
			{
				End(e.Message);
			}
		}

		/// <summary>
		/// One client for every request. Its proxy reads http_proxy, https_proxy and no_proxy at each request,
		/// as HttpClient's default proxy does on Linux, but without keeping the values it saw first.
		/// </summary>
		static HttpClient Client()
		{
			lock (active)
				return client ??= new HttpClient(new HttpClientHandler { UseProxy = true, Proxy = new EnvironmentProxy() }, true)
				{
					Timeout = Timeout.InfiniteTimeSpan
				};
		}

		sealed class EnvironmentProxy : IWebProxy
		{
			public ICredentials Credentials { get; set; }

			static string Setting(params string[] names)
			{
				return names.Select(Environment.GetEnvironmentVariable).FirstOrDefault(v => !string.IsNullOrEmpty(v));
			}

			public Uri GetProxy(Uri destination)
			{
				var value = destination.Scheme == "https" ? Setting("https_proxy", "HTTPS_PROXY", "all_proxy", "ALL_PROXY") : Setting("http_proxy", "all_proxy", "ALL_PROXY");
				if (value == null)
					return null;
				return new Uri(value.Contains("://") ? value : "http://" + value);
			}

			public bool IsBypassed(Uri host)
			{
				var noProxy = Setting("no_proxy", "NO_PROXY");
				if (GetProxy(host) == null)
					return true;
				if (noProxy == null)
					return false;
				foreach (var entry in noProxy.Split(',').Select(e => e.Trim().TrimStart('*')).Where(e => e.Length > 0))
					if (entry == "." || host.Host == entry.TrimStart('.') || host.Host.EndsWith(entry.StartsWith(".") ? entry : "." + entry, StringComparison.OrdinalIgnoreCase))
						return true;
				return false;
			}
		}
	}
}
