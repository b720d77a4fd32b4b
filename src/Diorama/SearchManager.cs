/*
 * Runs a search panel that sends queries through gifySearch and shows the results as thumbnails in
 * gifList. It keeps a separate term, offset and total-count record for each SearchMode, so
 * switching modes brings back the user's last search and page. SetSearchMode picks the mode,
 * resets paging when the mode changes, fills in a default term and then calls Search. Search
 * stores the term and offset before it sends the query and keeps the token the query returns.
 * Results arrive later in OnSearchResults, which drops any token but the latest, stores the total
 * count and refreshes the previous and next buttons. The two local modes send no query and build
 * thumbnails from files on disk instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama {
	public class SearchManager : MonoBehaviour
	{
		public enum SearchMode { Prop, WordArt, Background, RGBDFiles, LocalProps };
		public GameObject searchBar;
		public Button nextResultsButton, previousResultsButton, randomSearchButton, localFilesButton;
		public GIFYSearch gifySearch;
		public GIFList gifList;
		public TMPro.TMP_InputField inputField;
		public TMPro.TextMeshProUGUI header, suggestion1, suggestion2, suggestion3;
		public Button doSearchButton;
		public GameObject giphyLogo, noResults;
		public GameObject rgbdSettingsSidebar;

		/// <summary>
		/// Holds one mode's paging state: lastOffset is the index of the first result shown, and
		/// lastTotalResults is the total count from the latest accepted response.
		/// </summary>
		class SearchModeData {
			public string lastSearch = "";
			public int lastOffset = 0;
			public int lastTotalResults = 0;
			public override string ToString()
			{
				return string.Format("(lastSearch={0}, lastOffset={1}, lastTotalResults={2})", lastSearch, lastOffset, lastTotalResults);
			}
		}
		Dictionary<SearchMode, SearchModeData> searches = new Dictionary<SearchMode, SearchModeData>();
		bool hasBeenShownBefore = false;
		/// <summary>
		/// Holds the token of the newest query sent. OnSearchResults discards results whose token
		/// does not match, so responses from earlier queries cannot overwrite the count.
		/// </summary>
		internal int lastSearchToken = -1;
		/// <summary>
		/// Fallback terms per mode, used only when that mode's terms file yields no lines.
		/// </summary>
		static readonly Dictionary< SearchMode, string[] > DEFAULT_TERMS = new Dictionary<SearchMode, string[]> {
			{
				SearchMode.Prop, new string[] { "puppies", "speech bubble", "speech bubble", "cats", "dancing", "eyes", "3D", "husky", "huskies", "doggo", "dogs", "cloud", "numbers", "fire", "effects", "effects" }
			},
			{
				SearchMode.WordArt, new string[] { "lol", "emoji", "art", "why", "yay", "reaction", "glitter" }
			},
			{
				SearchMode.Background, new string[] { "pattern", "pattern", "tiling", "tiling", "space", "computer", "abstract", "psychedelic" }
			}
		};
		/// <summary>
		/// Static, so every instance shares it, but each instance's own initialized flag makes its
		/// first OnEnable rebuild it.
		/// </summary>
		static Dictionary< SearchMode, string[] > searchTerms;
		bool initialized = false;
		Listeners listeners;
		private void OnEnable()
		{
			lastSearchToken = -1;
			if (!initialized) {
				searchTerms = new Dictionary<SearchMode, string[]>();
				searchTerms.Add(SearchMode.Prop, FindSearchTerms(SearchMode.Prop, "searches_props.txt"));
				searchTerms.Add(SearchMode.WordArt, FindSearchTerms(SearchMode.WordArt, "searches_wordart.txt"));
				searchTerms.Add(SearchMode.Background, FindSearchTerms(SearchMode.Background, "searches_backgrounds.txt"));
				initialized = true;
			}
			SetSuggestions();

			// The typed search restarts at offset 0. The random search passes -1, so it keeps the
			// mode's stored offset.
			listeners = new Listeners()
				.Add(doSearchButton, () => { Analytics.UsedButtonEditSearch(mode.ToString()); Search(inputField.text, 0); })
				.Add(nextResultsButton, () => ChangeResultsPage(1))
				.Add(previousResultsButton, () => ChangeResultsPage(-1))
				.Add(randomSearchButton, () => { Analytics.UsedButtonEditSearchRandom(mode.ToString()); Search(ArrayUtils.Pick(searchTerms[mode]), -1); })
				.Add(localFilesButton, () => { Analytics.UsedButtonEditBrowseLocalFolders(); SetSearchMode(SearchMode.LocalProps); });

			inputField.onEndEdit.AddListener(OnEndEdit);

			gifySearch.onSearchResults += OnSearchResults;

			localFilesButton.gameObject.SetActive(Application.isEditor);
			if (gameObject.activeInHierarchy) {
				// The per-mode records are built only the first time the panel is shown while
				// active, so later re-enables keep terms and offsets. The cast loop covers every
				// enum member because SearchMode uses default numbering from 0. CurrentSearch
				// indexes this dictionary directly, so it needs these entries.
				if (!hasBeenShownBefore) {
					searches = new Dictionary<SearchMode, SearchModeData>();
					int len = Enum.GetNames(typeof(SearchMode)).Length;
					for (int i = 0; i < len; i++) {
						searches[(SearchMode)i] = new SearchModeData();
					}
				}
				hasBeenShownBefore = true;
			}

			noResults.SetActive(false);
		}

		string[] FindSearchTerms(SearchMode searchMode, string filename)
		{
			string termsFile = Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, "Internal", filename));
			string[] result = new string[] {};
			try {
				// Lines starting with "#" are skipped as comments, but blank lines are kept. Any
				// read failure, such as a missing file, is logged and leaves the result empty.
				result = File.ReadLines(termsFile).Where(l => !l.StartsWith("#")).ToArray();
			} catch (Exception e) {
				string reason = "Could not read searches file " + termsFile + ". " + e.ToString();
				Debug.LogError(reason);
				Analytics.ErrorHappened(reason);
			}
			if (result.Length == 0 && DEFAULT_TERMS.ContainsKey(searchMode)) {
				result = DEFAULT_TERMS[searchMode];
			}
			return result;
		}

		private void OnDisable()
		{
			listeners.RemoveAll();
			inputField.onEndEdit.RemoveListener(OnEndEdit);
			gifySearch.onSearchResults -= OnSearchResults;
		}

		string _lastEndEdit;
		/// <summary>
		/// Runs a search only when the text differs from the last submitted text, so leaving the
		/// field unchanged does not query again. SetSearchMode sets _lastEndEdit to the restored
		/// term for the same reason.
		/// </summary>
		void OnEndEdit(string search)
		{
			if (search != _lastEndEdit) {
				_lastEndEdit = search;
				Search(search, 0);
			}
		}

		SearchModeData CurrentSearch { get { return searches[mode]; } }

		internal void HideControls()
		{
			searchBar.SetActive(false);
			if (rgbdSettingsSidebar) {
				rgbdSettingsSidebar.SetActive(false);
			}
			previousResultsButton.gameObject.SetActive(false);
			nextResultsButton.gameObject.SetActive(false);
		}

		internal SearchMode mode;

		const string WORDART_KEY = "wordart";
		const string BACKGROUNDS_KEY = "background";

		/// <summary>
		/// A null term makes Search reuse the mode's stored lastSearch. Searches still in progress
		/// are stopped first so their results do not land in the new mode.
		/// </summary>
		public void SetSearchMode(SearchMode mode, string term = null ) {
			gifySearch.StopInProgressSearches();
			if (UIState.SecondScreenUI) {
				gifList.DestroySearchResultThumbnails();
			}

			if(this.mode != mode) {
				// New search mode, display at beginning:
				hasBeenShownBefore = false;
			}

			this.mode = mode;

			searchBar.SetActive(mode != SearchMode.RGBDFiles && mode != SearchMode.LocalProps);
			if (rgbdSettingsSidebar) {
				rgbdSettingsSidebar.SetActive(mode == SearchMode.RGBDFiles);
			}

			if(!hasBeenShownBefore) {
				CurrentSearch.lastOffset = 0;
				CurrentSearch.lastTotalResults = 0;
			}

			string headerText = "";

			// LocalProps has no case here, so its header stays empty and its stored term is
			// untouched.
			switch (mode)
			{
				case SearchMode.Prop:
					gifList.SetPreviewType(GIFList.PreviewType.Prop);
					if(string.IsNullOrEmpty(CurrentSearch.lastSearch)) {
						CurrentSearch.lastSearch = ArrayUtils.Pick(searchTerms[SearchMode.Prop]);
					}
					_lastEndEdit = CurrentSearch.lastSearch;
					headerText = "Add Stickers";
					break;
				case SearchMode.WordArt:
					gifList.SetPreviewType(GIFList.PreviewType.Prop);
					if(string.IsNullOrEmpty(CurrentSearch.lastSearch)) {
						CurrentSearch.lastSearch = WORDART_KEY;
					}
					_lastEndEdit = CurrentSearch.lastSearch;
					headerText = "Add Word Art";
					break;
				case SearchMode.Background:
					gifList.SetPreviewType(GIFList.PreviewType.Background);
					if(string.IsNullOrEmpty(CurrentSearch.lastSearch)) {
						CurrentSearch.lastSearch = BACKGROUNDS_KEY;
					}
					_lastEndEdit = CurrentSearch.lastSearch;
					headerText = "Choose a Background";
					break;
				case SearchMode.RGBDFiles:
					gifList.SetPreviewType(GIFList.PreviewType.RGBDImage);
					headerText = "Choose Picture";
					break;
			}

			localFilesButton.gameObject.SetActive(mode == SearchMode.Prop);

			if (header) {
				header.text = headerText;
			}

			hasBeenShownBefore = true;

			if(mode == SearchMode.RGBDFiles) {
				ShowLocalDepthImages();
				UpdatePrevNextButtons();
			} else if(mode == SearchMode.LocalProps) {
				PaginateLocalProps();
				UpdatePrevNextButtons();
			} else {
				inputField.text = CurrentSearch.lastSearch;
				giphyLogo.SetActive(true);
				noResults.SetActive(false);
				// Passing -1 keeps the stored offset, which was reset to 0 above if the mode just
				// changed.
				Search(term, -1);
			}
		}

		/// <summary>
		/// An empty search falls back to the mode's last term, then to the mode's default. For the
		/// two local modes no case matches, so type stays Stickers.
		/// </summary>
		public void Search(string search = null, int offset = -1) {
			if (string.IsNullOrEmpty(search)) {
				search = CurrentSearch.lastSearch;
			}

			GIFYSearch.SearchType type = GIFYSearch.SearchType.Stickers;

			switch (mode) {
				case SearchMode.Prop:
					type = GIFYSearch.SearchType.Stickers;
					if (string.IsNullOrEmpty(search)) {
						search = ArrayUtils.Pick(searchTerms[SearchMode.Prop]);
					}
				break;
				case SearchMode.WordArt:
					type = GIFYSearch.SearchType.WordartPack;
					if (string.IsNullOrEmpty(search)) {
						search = WORDART_KEY;
					}
				break;
				case SearchMode.Background:
					type = GIFYSearch.SearchType.GIF;
					if (string.IsNullOrEmpty(search)) {
						search = BACKGROUNDS_KEY;
					}
				break;
			}

			if (offset < 0) {
				offset = CurrentSearch.lastOffset;
			}
			CurrentSearch.lastOffset = offset;
			CurrentSearch.lastSearch = search;
			inputField.text = search;

			// For example, "cats" in WordArt is sent as a Stickers query for "cats wordart". The
			// stored lastSearch and the input field still show "cats", because they were set
			// before this step.
			if (mode == SearchMode.WordArt && search != WORDART_KEY) {
				// Ignore results that are not word art and append word art to the search term
				type = GIFYSearch.SearchType.Stickers;
				search += " wordart";
			}
			int token = gifySearch.Search(search, type, gifList.MaxResultsToShow, CurrentSearch.lastOffset);
			// -1: nothing changed, so the search already sent stays the one whose results show.
			if (token != -1) {
				lastSearchToken = token;
			}

			UpdatePrevNextButtons();
			inputField.ActivateInputField();
		}

		public void GetOneSearchResult(string term, GIFYSearch.SearchType type = GIFYSearch.SearchType.Stickers, System.Action<int, GIFYAPI.SearchResult> cb = null) {
			gifySearch.GetOneSearchResult(term, type, cb);
		}

		/// <summary>
		/// Each suggestion's parent object is hidden when its text is empty. OnEnable calls this
		/// with no arguments, so all three start hidden.
		/// </summary>
		public void SetSuggestions(string string1 = null, string string2 = null, string string3 = null) {
			suggestion1.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(string1));
			suggestion2.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(string2));
			suggestion3.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(string3));
			suggestion1.text = string1;
			suggestion2.text = string2;
			suggestion3.text = string3;
		}

		private void OnSearchResults(int token, string search, GIFYAPI.SearchResult result)
		{
			if (token != lastSearchToken) {
				return;
			}
			CurrentSearch.lastTotalResults = result.pagination.total_count;
			noResults.SetActive(result.pagination.total_count == 0);
			UpdatePrevNextButtons();
		}

		void UpdatePrevNextButtons() {
			// This uses integer division. With 45 results and 20 per page, 45/20 = 2, giving 3
			// pages. Next stays visible while offset < total - pageSize: offset 20 gives 20 < 25
			// (shown), and offset 40 hides it.
			int numSearchResultsPages = 1 + Mathf.FloorToInt(CurrentSearch.lastTotalResults / gifList.MaxResultsToShow);
			previousResultsButton.gameObject.SetActive(numSearchResultsPages > 1 && CurrentSearch.lastOffset > 0);
			nextResultsButton.gameObject.SetActive(numSearchResultsPages > 1 && CurrentSearch.lastOffset < CurrentSearch.lastTotalResults - gifList.MaxResultsToShow);
		}

		void ChangeResultsPage( int pagination = 1 ) {
			int numPerPage = gifList.MaxResultsToShow;
			// With offset 20, page size 20 and total 45, next gives 40. Previous from 0 clamps to
			// 0. Search() with no arguments then reuses the stored term and this stored offset.
			CurrentSearch.lastOffset = Mathf.Clamp(CurrentSearch.lastOffset + numPerPage * pagination, 0, CurrentSearch.lastTotalResults);
			Search();
		}

		const string _propsDataFolder = "Props";
		public static string PathToLocalProps() {
			return Path.Combine(Startup.streamingAssetsPath, _propsDataFolder);
		}

		static string ConvertBackslashesToForward(string s) {
			return s.Replace("\\", "/");
		}

		void PaginateLocalProps() {
			string propDataPath = Path.GetFullPath(PathToLocalProps());
			// The folder is created on first use so users have a place to drop files. An empty
			// folder clears the thumbnails and shows no results.
			if (!Directory.Exists(propDataPath)) {
				Directory.CreateDirectory(propDataPath);
			}
			// Only .webp files directly inside the folder are listed, not files in subfolders.
			string[] filenames = Directory.GetFiles(propDataPath, "*.webp");
			if (filenames.Length == 0) {
				Debug.LogError("No files found");
				_UpdateLocalFiles(filenames, false);
				return;
			}
			string basePath = Path.GetFullPath(Startup.streamingAssetsPath);
			for (int i =0 ; i < filenames.Length; i++) {
				filenames[i] = ConvertBackslashesToForward(filenames[i]);
				basePath = ConvertBackslashesToForward(basePath);
				Debug.Log(filenames[i]+ ", " + basePath);
				filenames[i] = "streamingassets://" + (filenames[i].Substring(basePath.Length + 1)) ;
			}
			_UpdateLocalFiles(filenames, false);
		}

		void ShowLocalDepthImages() {
			// The colour image filenames from the RGBD entries are passed on as they are, without
			// the path rewriting done for local props.
			string[] filenames = RGBDImages.GetImageEntries().Select(e => e.colorImageFilename).ToArray();
			_UpdateLocalFiles(filenames, false);
		}

		/// <summary>
		/// Used by both local modes. It shows the "no results" object when the list is empty and
		/// sets the Giphy logo to match the flag passed in.
		/// </summary>
		void _UpdateLocalFiles(string[] files, bool showGiphyLogo) {
			gifList.CreateThumbnails(files); 
			giphyLogo.SetActive(showGiphyLogo);
			noResults.SetActive(files.Length == 0);
		}
	}
}
