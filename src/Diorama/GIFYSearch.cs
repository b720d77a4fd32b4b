/*
 * Builds Giphy API URLs and fetches results in coroutines, parsing each JSON body into a
 * SearchResult. Search and GetOneSearchResult both store their type in m_SearchType and start
 * DoRequest through CoroutineStarter. They share requestCoroutine, so starting either one stops a
 * request the other left running. Search skips a repeat of the previous query and returns rising
 * tokens so callers can match onSearchResults replies. RequestByIds is a separate coroutine that
 * the caller runs itself, and new searches never cancel it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Diorama.GIFYAPI;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;

namespace Diorama
{
	[System.Serializable]
	public class SearchResultsReceivedEvent : UnityEngine.Events.UnityEvent<SearchResult>
	{
	}

	public class GIFYSearch : MonoBehaviour
	{
		public delegate void OnSearchResultsFunc(int token, string searchTerm, SearchResult results);
		public enum SearchType { Stickers, GIF, WordartPack };
		/// <summary>
		/// DoRequest reads this after its first yield to pick the endpoint path: Stickers uses
		/// sticker search, WordartPack uses a fixed sticker pack, and GIF keeps the default gif
		/// search.
		/// </summary>
		public SearchType m_SearchType;

		public OnSearchResultsFunc onSearchResults;
		public Action onSearching;

		const string API_KEY = "YOUR_GIPHY_API_KEY";
		const string HOST = "api.giphy.com";
		const string PATH_GIF = "/v1/gifs/search";
		const string PATH_GIF_TRANSLATE = "/v1/gifs/translate";
		const string PATH_STICKERS = "/v1/stickers/search";
		const string PATH_STICKERS_TRANSLATE = "/v1/stickers/translate";
		const string PATH_STICKERS_PACK = "/v1/stickers/packs/{0}/stickers";
		const string PATH_SEARCH_BY_IDS = "/v1/gifs";
		const int PACK_ID_WORD_ART = 4797218;
		const int LIMIT = 60;
		const bool USE_TRANSLATE = false;

		/// <summary>
		/// These hold the parameters of the last request Search started. OnDisable and a failed
		/// request clear them, so the same search can run again.
		/// </summary>
		string _lastSearchTerm;
		SearchType _lastSearchType;
		int _lastMax = -1;
		int _lastOffset = -1;

		public Action<string> onNetworkError;

		// starts from 0 each time this object gets enabled again
		int uniqueToken = 0;

		Coroutine requestCoroutine;

		void OnDisable()
		{
			_lastSearchTerm = null;
			_lastMax = -1;
			_lastOffset = -1;
		}

		// Grabs a single search result
		public void GetOneSearchResult(string term, SearchType type = SearchType.Stickers, Action<int, SearchResult> cb = null)
		{
			// This token is not taken from uniqueToken, and the last-search fields are left alone,
			// so a one-off lookup leaves Search's tokens and duplicate detection unchanged.
			const int token = 0;
			m_SearchType = type;
			requestCoroutine = CoroutineStarter.StartCoro(DoRequest(token, term, 1, 0, false, cb));
		}

		// invokes the delegate when a response has been received with results
		// returns a unique token representing the search query itself
		public int Search(string searchTerm, SearchType type = SearchType.Stickers, int max = LIMIT, int offset = 0)
		{
			m_SearchType = type;

			// Example: calling Search("cats") twice with the same max and offset returns a token
			// the first time and -1 the second, with no request, unless the second-screen UI is
			// active.
			if (
				!UIState.SecondScreenUI && // research with second screen, nothing has changed
				_lastSearchTerm == searchTerm &&
				_lastSearchType == type &&
				_lastMax == max &&
				_lastOffset == offset
			)
			{
				return -1;
			}

			onSearching?.Invoke();

			_lastSearchTerm = searchTerm;
			_lastSearchType = type;
			_lastMax = max;
			_lastOffset = offset;

			// Pre-increment makes the first token 1, which keeps it apart from -1 (a skipped
			// search) and 0 (GetOneSearchResult).
			int token = ++uniqueToken;

			requestCoroutine = CoroutineStarter.StartCoro(DoRequest(token, searchTerm, max, offset, true));
			return token;
		}

		internal void StopInProgressSearches()
		{
			if (requestCoroutine != null)
			{
				CoroutineStarter.StopCoro(requestCoroutine);
				requestCoroutine = null;
			}
		}

		IEnumerator DoRequest(int token, string searchTerm, int max = LIMIT, int offset = 0, bool notify = true, Action<int, SearchResult> cb = null)
		{
			// This runs before the first yield, so requestCoroutine still refers to the earlier
			// request here, not this one.
			StopInProgressSearches();

			yield return token; // return first so requestCoroutine gets set.

			if (notify && onSearchResults == null)
			{
				Debug.LogWarning("GIFYSearch is searching, but has no onSearchResults callback");
			}

			string path = PATH_GIF;
			// Search and GetOneSearchResult set m_SearchType to the type they are given.
			switch (m_SearchType)
			{
				case SearchType.Stickers:
					path = PATH_STICKERS;
					break;
				case SearchType.WordartPack:
					path = string.Format(PATH_STICKERS_PACK, PACK_ID_WORD_ART);
					searchTerm = ""; // this has no search term, but returns a pack of word arts, not great but we can come aroud much better
					break;
			}

			string searchEndpoint = string.Format("http://{0}{1}?api_key={2}&limit={3}&offset={4}", HOST, path, API_KEY, max, offset);

			const char operand = 'q';

			if (!string.IsNullOrEmpty(searchTerm))
			{
				searchEndpoint += string.Format("&{0}={1}", operand, UnityWebRequest.EscapeURL(searchTerm));
			}
			UnityWebRequest searchRequest = UnityWebRequest.Get(searchEndpoint);

			yield return searchRequest.SendWebRequest();
			// On failure neither callback is called; callers hear about it only through
			// onNetworkError.
			if (searchRequest.isNetworkError || searchRequest.isHttpError)
			{
				Debug.LogError(searchRequest.error);
				// A failed search is sent again when it is repeated.
				_lastSearchTerm = null;
				onNetworkError?.Invoke(searchRequest.error);
				Analytics.ErrorHappened(searchRequest.error);
			}
			else
			{
				SearchResult results = JsonUtility.FromJson<SearchResult>(Encoding.UTF8.GetString(searchRequest.downloadHandler.data));
				if (notify)
				{

					// Each callback has its own try block, so an exception in one still lets the
					// other run and lets the cleanup below happen.
					try
					{
						onSearchResults?.Invoke(token, searchTerm, results);
					}
					catch (System.Exception e)
					{
						Analytics.LogException(e);
					}
				}
				if (cb != null)
				{
					try
					{
						cb(token, results);
					}
					catch (System.Exception e)
					{
						Analytics.LogException(e);
					}
				}
			}
			searchRequest.Dispose();
			searchRequest = null;
			// Cleared so that StopInProgressSearches does nothing once this request has finished.
			requestCoroutine = null;
		}

		/// <summary>
		/// Ids are joined with commas, so {"a","b"} becomes ids=a,b. This does not touch
		/// requestCoroutine or the last-search fields.
		/// </summary>
		public IEnumerator RequestByIds(string[] guids, Action<SearchResult> cb = null)
		{
			yield return 0;

			var searchEndpoint = string.Format("http://{0}{1}?api_key={2}&ids={3}", HOST, PATH_SEARCH_BY_IDS, API_KEY, string.Join(",", guids));
			Debug.Log("Searching '" + string.Join(",", guids));
			UnityWebRequest searchRequest = UnityWebRequest.Get(searchEndpoint);

			yield return searchRequest.SendWebRequest();
			if (searchRequest.isNetworkError || searchRequest.isHttpError)
			{
				Debug.LogError(searchRequest.error);
				onNetworkError?.Invoke(searchRequest.error);
				Analytics.ErrorHappened(searchRequest.error);
			}
			else
			{
				SearchResult results = JsonUtility.FromJson<SearchResult>(Encoding.UTF8.GetString(searchRequest.downloadHandler.data));
				try
				{
					cb?.Invoke(results);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Analytics.ErrorHappened(e.ToString());
				}
			}
			searchRequest.Dispose();
			searchRequest = null;            
		}
	}
}
