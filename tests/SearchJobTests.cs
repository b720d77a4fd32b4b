/*
 * Drives the device app's search panel after StartGiphy, checking paging, random terms, a retry
 * after a network error, word art, backgrounds and template previews. xUnit builds a new instance
 * for each test, so the constructor reopens the device app and presses Templates every time, and
 * each test starts on the new-scene menu. Tests mostly advance through Wait, which blocks until
 * the result list holds an exact count with every thumbnail's first frame loaded.
 */
using System;
using System.IO;
using System.Linq;
using Diorama;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Xunit;

namespace Tests
{
	/// <summary>J4, J6 (backgrounds) and J17 (start empty, random template, hover preview) through the device app's panels.</summary>
	public class SearchJobTests : EngineTest
	{
		const string Panel = "Canvas/Editing/Search/", Item = Panel + "Results/Item(Clone)";

		public SearchJobTests()
		{
			StartGiphy();
			Open(Device);
			Script("ui Canvas/Title/Button Templates");
		}

		static Transform Results => Host.FindPath(Panel + "Results").transform;
		/// <summary>
		/// A path that does not exist counts as not shown instead of throwing.
		/// </summary>
		static bool Shown(string path) => Host.FindPath(Panel + path)?.activeInHierarchy == true;
		/// <summary>
		/// ToArray takes a snapshot of the first keyframe's props, so each assert sees the list as
		/// it was when read.
		/// </summary>
		static PropState[] Props => UIState.Instance.stage.timeline.keyframes[0].propStates.ToArray();

		/// <summary>Waits for n results, every thumbnail loaded.</summary>
		static void Wait(int n)
		{
			// The count must match exactly, so a page that is still filling or leftovers from the
			// previous page keep it waiting.
			RunUntil(() => Results.childCount == n && Results.Cast<Transform>().All(t => t.GetComponent<AssetListItem>().webpAnimator.LoadedFirstFrame));
		}

		static void Type(string term)
		{
			Script("ui " + Panel + "Search Bar/Input Field");
			// Twenty backspaces clear any earlier term of up to 20 characters before the new term
			// is typed.
			for (int i = 0; i < 20; i++)
				Script("key Backspace");
			Script("type " + term, "key Return");
		}

		[Fact]
		public void J4AStickerSearchShowsAnimatedThumbnailsAndPagesForwardAndBack()
		{
			Script("ui Canvas/New Scene/Button Start Empty", "ui Canvas/Editing/Button Stickers");
			Type("animated");
			// Search after the field's end-edit already searched the same term.
			Script("ui " + Panel + "Search Bar/Button Search");
			// The first page holds 8 results and the next page holds 2; Next shows only on the
			// first page and Previous only on the second.
			Wait(8);
			var thumb = Results.GetChild(0).GetComponentInChildren<RawImage>();
			var first = thumb.texture;
			Script("wait 20");
			// Twenty frames later the thumbnail's texture is a different object, which shows the
			// WebP is animating.
			Assert.NotSame(first, thumb.texture);
			Assert.Equal((true, false), (Shown("Button Next"), Shown("Button Previous")));
			Script("ui " + Panel + "Button Next");
			Wait(2);
			Assert.Equal((false, true), (Shown("Button Next"), Shown("Button Previous")));
			Script("ui " + Panel + "Button Previous");
			Wait(8);
			Assert.Equal((true, false), (Shown("Button Next"), Shown("Button Previous")));

			// A random term stays on the current page; each term of searches_props.txt has a second one.
			Script("ui " + Panel + "Button Next");
			Wait(2);
			Script("ui " + Panel + "Search Bar/Button Random");
			var terms = File.ReadAllLines(Path.Combine(Application.streamingAssetsPath, "Internal", "searches_props.txt"));
			Assert.Contains(UIState.Instance.searchManager.inputField.text, terms);
			RunUntil(() => Results.childCount > 0 && Results.GetChild(0).GetComponent<AssetListItem>().webpAnimator.LoadedFirstFrame);
			Assert.True(Shown("Button Previous"));
			Assert.False(Shown("Search Bar/Button Suggestion 1"));

			// A search that failed on the network is sent again when the user repeats it.
			var proxy = Environment.GetEnvironmentVariable("http_proxy");
			// Pointing http_proxy at port 1 on the loopback makes the request fail; the old value
			// is restored only after the error handler has fired.
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:1");
			var failed = false;
			UIState.Instance.searchManager.gifySearch.onNetworkError += e => failed = true;
			Type("cat");
			RunUntil(() => failed);
			Environment.SetEnvironmentVariable("http_proxy", proxy);
			// Searching for cat again must fetch once more and fill all 8 results.
			Script("ui " + Panel + "Search Bar/Button Search");
			Wait(8);
		}

		[Fact]
		public void J4WordArtGivesThePackOrWordArtForATermAndAnUnknownTermNoResults()
		{
			Script("ui Canvas/New Scene/Button Start Empty", "ui Canvas/Editing/Button Words");
			Wait(3);
			Type("love");
			Wait(1);
			Assert.Equal("Add Word Art", Host.FindPath(Panel + "Header").GetComponent<TMPro.TMP_Text>().text);
			Assert.False(Shown("No Results"));
			Type("zzzz");
			RunUntil(() => Shown("No Results"));
			Assert.Equal(0, Results.childCount);
		}

		[Fact]
		public void J6ABackgroundResultSetsTheAnimatedBackgroundAndItsAuthor()
		{
			Script("ui Canvas/New Scene/Button Start Empty", "ui Canvas/Editing/Button Backgrounds");
			Wait(2);
			Script("ui " + Item, "wait 2", "mouse 5 5", "wait 2");
			var set = Object.FindObjectOfType<SetDesign>();
			Assert.Equal("http://media.giphy.com/media/beach01/giphy.webp", set.GetCurrentState().backgroundURL);
			var stage = UIState.Instance.stage;
			// The author is read from the keyframe the stage is currently on, not from keyframe 0.
			Assert.Equal("sunnyside", stage.timeline.keyframes[stage.CurrentKeyframeIndex()].backgroundAuthor);
			RunUntil(() => set.backgroundAnimator.gameObject.activeSelf && set.backgroundAnimator.LoadedFirstFrame);
		}

		[Fact]
		public void J17HoverPreviewsATemplateStartEmptyAndRandomTemplates()
		{
			Script("hover Canvas/New Scene/Templates/Template(Clone)", "wait 2");
			Assert.NotEmpty(Props);
			// Moving the pointer to (5,5) leaves the hovered item, which clears the preview.
			Script("mouse 5 5", "wait 2");
			Assert.Empty(Props);
			Script("hover Canvas/New Scene/Button Random", "wait 10");
			Assert.NotEmpty(Props);
			Script("mouse 5 5", "wait 2");
			Assert.Empty(Props);
			Script("ui Canvas/New Scene/Button Start Empty", "wait 2");
			Assert.Equal(UIState.State.Editing, UIState.Instance.state);
			Assert.Empty(Props);
			Script("ui Canvas/Editing/Button Random Template", "wait 30");
			Assert.NotEmpty(Props);

			// ChangeState returns straight to the new-scene menu so that Random is also tested
			// from there, not only from the editing panel.
			UIState.Instance.ChangeState(UIState.State.NewSceneMenu);
			Script("wait 2", "ui Canvas/New Scene/Button Random", "wait 30");
			Assert.Equal(UIState.State.Editing, UIState.Instance.state);
			Assert.NotEmpty(Props);
		}
	}
}
