/*
 * Makes a request conditional on the ETag stored for its URL, sending If-None-Match when one
 * exists, and installs the caching download handler.
 */
using UnityEngine.Networking;

namespace Diorama
{
	public static class UnityWebRequestCachingExtensions
	{
		public static void SetCacheable(this UnityWebRequest www, CacheableDownloadHandler handler)
		{
			var cacheEtag = CacheableDownloadHandler.GetCacheEtag(www.url);
			if (cacheEtag != null)
				www.SetRequestHeader("If-None-Match", cacheEtag);

			www.downloadHandler = handler;
		}
	}
}
