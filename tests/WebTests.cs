using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Diorama;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
	public class WebTests : EngineTest
	{
		readonly GiphyStandIn.Server giphy;

		public WebTests()
		{
			giphy = StartGiphy();
		}

		/// <summary>Downloads url as WebPAnimator does: a cacheable request with a 10 KB scratch buffer.</summary>
		static (long code, byte[] data) Download(string url)
		{
			(long, byte[])? result = null;
			IEnumerator Load()
			{
				using (var www = UnityWebRequest.Get(url))
				{
					www.SetCacheable(new CacheableDownloadHandler(www, new byte[1024 * 10]));
					var op = www.SendWebRequest();
					yield return op;
					result = (op.webRequest.isNetworkError ? -1 : op.webRequest.responseCode, op.webRequest.downloadHandler.data);
				}
			}
			new GameObject("Loader").AddComponent<CoroutineStarter>().StartCoroutine(Load());
			RunUntil(() => result != null);
			return result.Value;
		}

		[Fact]
		public void CacheableDownloadIsServedFromTheCacheOn304()
		{
			var entry = giphy.Catalogue.Entries.First(e => e.Webp.Length >= 10000);
			var url = GiphyStandIn.Server.WebpUrl(entry.Id);
			Assert.Null(CacheableDownloadHandler.GetCacheEtag(url));

			var first = Download(url);
			Assert.Equal(200, first.code);
			Assert.Equal(entry.Webp, first.data);
			Assert.Equal(entry.WebpETag, CacheableDownloadHandler.GetCacheEtag(url));

			// The stored ETag goes out as If-None-Match; the stand-in answers 304 with no body.
			var second = Download(url);
			Assert.Equal(304, second.code);
			Assert.Equal(entry.Webp, second.data);
		}

		[Fact]
		public void GifySearchFindsPagesAndLooksUpIds()
		{
			var search = new GameObject("Search").AddComponent<GIFYSearch>();
			var results = new System.Collections.Generic.List<(int token, Diorama.GIFYAPI.SearchResult result)>();
			search.onSearchResults = (token, term, result) => results.Add((token, result));

			int first = search.Search("cat", GIFYSearch.SearchType.Stickers, 1, 0);
			RunUntil(() => results.Count == 1);
			Assert.Equal(-1, search.Search("cat", GIFYSearch.SearchType.Stickers, 1, 0));
			int second = search.Search("cat", GIFYSearch.SearchType.Stickers, 1, 1);
			RunUntil(() => results.Count == 2);

			Assert.True(second > first);
			Assert.Equal(new[] { first, second }, results.Select(r => r.token));
			Assert.Equal(10, results[0].result.pagination.total_count);
			Assert.Contains("/cat01/", results[0].result.data.Single().images.original.webp);
			Assert.Contains("/catdog01/", results[1].result.data.Single().images.original.webp);

			Diorama.GIFYAPI.SearchResult byIds = null;
			search.StartCoroutine(search.RequestByIds(new[] { "dog01", "cat01" }, r => byIds = r));
			RunUntil(() => byIds != null);
			Assert.Equal(new[] { "dog01", "cat01" }, byIds.data.Select(g => g.images.original.webp.Split('/')[^2]));
		}
	}
}
