using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Diorama
{
	/// <summary>
	/// Keeps each web answer and its ETag on disk, so a repeated request can be answered 304 and
	/// served from the cache. Set on a request with SetCacheable, which sends the stored ETag as
	/// If-None-Match. A 200 answer with an ETag is stored under temporaryCachePath; a 304 answer
	/// hands back the stored bytes as data.
	/// </summary>
	public class CacheableDownloadHandler : DownloadHandlerScript
	{
		readonly UnityWebRequest www;
		readonly MemoryStream received = new MemoryStream();
		byte[] data;

		public CacheableDownloadHandler(UnityWebRequest www, byte[] preallocateBuffer)
			: base(preallocateBuffer)
		{
			this.www = www;
		}

		/// <summary>The ETag stored with the cached answer for url, or null when nothing is cached.</summary>
		public static string GetCacheEtag(string url)
		{
			var path = CachePath(url);
			return File.Exists(path + ".etag") && File.Exists(path + ".data") ? File.ReadAllText(path + ".etag") : null;
		}

		static string CachePath(string url)
		{
			var dir = Path.Combine(Application.temporaryCachePath, "WebCache");
			Directory.CreateDirectory(dir);
			using (var sha1 = SHA1.Create())
			{
				var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(url ?? ""));
				return Path.Combine(dir, WebPConverter.ByteArrayToString(hash));
			}
		}

		protected override bool ReceiveData(byte[] buffer, int dataLength)
		{
			received.Write(buffer, 0, dataLength);
			return true;
		}

		protected override void CompleteContent()
		{
			var path = CachePath(www.url);
			if (www.responseCode == 304 && File.Exists(path + ".data"))
			{
				data = File.ReadAllBytes(path + ".data");
				return;
			}
			data = received.ToArray();
			var etag = www.GetResponseHeader("ETag");
			if (www.responseCode == 200 && !string.IsNullOrEmpty(etag))
			{
				File.WriteAllBytes(path + ".data", data);
				File.WriteAllText(path + ".etag", etag);
			}
		}

		protected override byte[] GetData()
		{
			return data;
		}
	}
}
