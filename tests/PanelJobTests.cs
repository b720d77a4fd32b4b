/*
 * Walks the device and 2D UI apps through their panels: hover previews, dragging a search result
 * onto the stage, local sticker files, set design controls, the scene browser, settings passed
 * between the apps, and the tab buttons. Searches reach a local server started by StartGiphy,
 * which the app uses through http_proxy. Most tests start from an empty stage and read its state
 * through UIState's stage and the first keyframe's prop states, fetched fresh on each use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Diorama;
using Player;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Xunit;

namespace Tests
{
	/// <summary>J5, J7, J8, J13, J20, J23, J27 through the panels of the player's scenes.</summary>
	public class PanelJobTests : EngineTest
	{
		const string Results = "Canvas/Editing/Search/Results";

		void OpenEmptyStage()
		{
			Open(Device);
			Script("ui Canvas/Title/Button Templates", "ui Canvas/New Scene/Button Start Empty", "wait 2");
		}

		/// <summary>Opens a tab, searches for the term (none: the tab's own search) and waits for the first result's thumbnail.</summary>
		static AssetListItem Find(string tab, string term = null)
		{
			Script("ui Canvas/Editing/Button " + tab);
			if (term != null)
			{
				Script("ui Canvas/Editing/Search/Search Bar/Input Field");
				// Twenty backspaces clear up to twenty characters left in the field by an earlier
				// search before the new term is typed and submitted.
				for (int i = 0; i < 20; i++)
					Script("key Backspace");
				Script("type " + term, "key Return");
			}
			var results = Host.FindPath(Results).transform;
			// A result counts as ready only once its animator has its first frame, so the returned
			// item can be hovered or dragged at once.
			RunUntil(() => results.childCount > 0 && results.GetChild(0).GetComponent<AssetListItem>().webpAnimator.LoadedFirstFrame);
			return results.GetChild(0).GetComponent<AssetListItem>();
		}

		static TimelineStage Stage => UIState.Instance.stage;
		static SetDesign SetDesign => Object.FindObjectOfType<SetDesign>();
		/// <summary>
		/// Only the first keyframe's prop states are read, as a fresh array each time.
		/// </summary>
		static PropState[] Props => Stage.timeline.keyframes[0].propStates.ToArray();
		/// <summary>
		/// Looks up the named prop in the timeline; its video URL shows where the sticker came
		/// from.
		/// </summary>
		static string UrlOf(PropState p) => Stage.timeline.GetProp(p.propName).videoURL;

		[Fact]
		public void J5HoveringAResultPreviewsTheStickerOrTheBackgroundOnTheStage()
		{
			StartGiphy();
			OpenEmptyStage();
			Find("Stickers", "cat");
			var sticker = Host.FindPath("Canvas/Editing/Search/Previews/Sticker Preview").GetComponent<WebPAnimator>();
			Assert.False(sticker.gameObject.activeInHierarchy);
			Script("hover " + Results + "/Item(Clone)");
			// The sticker preview stays hidden until the result is hovered, then must show and
			// load a frame.
			RunUntil(() => sticker.gameObject.activeInHierarchy && sticker.LoadedFirstFrame);

			Find("Backgrounds");
			var animator = SetDesign.backgroundAnimator;
			Script("hover " + Results + "/Item(Clone)");
			RunUntil(() => animator.gameObject.activeSelf && animator.LoadedFirstFrame);
			// A hovered background shows only in the animator; the set design state keeps no
			// background URL.
			Assert.Null(SetDesign.GetCurrentState().backgroundURL);
			// Moving the pointer to a corner ends the hover, which must hide the preview again.
			Script("mouse 5 5", "wait 1");
			Assert.False(animator.gameObject.activeSelf);
		}

		[Fact]
		public void J7AResultDraggedOntoTheStageFollowsTheMouseUntilDropped()
		{
			StartGiphy();
			OpenEmptyStage();
			bool? broken = null;
			// The handler records the flag that DidEndDrag passes, which must be true after the
			// release.
			Find("Stickers", "cat").DidEndDrag += b => broken = b;
			Script("wait 600"); // the camera settles from the title pose
			Script("hover " + Results + "/Item(Clone)", "down 0");
			var start = Input.mousePosition;
			// The pointer moves down in 20-pixel steps, at most five, until dragging off the list
			// creates a prop.
			for (int i = 1; i <= 5 && Props.Length == 0; i++)
				Script($"mouse {start.x} {start.y - 20 * i}", "wait 1");
			var prop = Assert.Single(Props);
			Assert.Contains("/cat01/", UrlOf(prop));
			var sticker = Stage.transform.Find(prop.guid);
			// It stands on the drawn floor (by the placer's measure), under the pointer.
			var floor = Host.FindPath("Set Design/Background Geometry/Floor").GetComponent<Renderer>().bounds;
			var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
			// A horizontal plane through the floor's centre stands for the floor. The prop's foot,
			// its x and z with its lowest bound's y, must lie within 0.01 of where the pointer's
			// ray hits it, and inside the floor's bounds.
			Assert.True(new Plane(Vector3.up, floor.center).Raycast(ray, out var distance));
			var foot = new Vector3(sticker.position.x, PropPlacer.GetPropBounds(sticker.gameObject).min.y, sticker.position.z);
			Assert.True(Vector3.Distance(ray.GetPoint(distance), foot) < 0.01f);
			Assert.InRange(foot.x, floor.min.x, floor.max.x);
			Assert.InRange(foot.z, floor.min.z, floor.max.z);
			Script("mouse 640 300", "wait 2");
			var at = sticker.position;
			// Moving 260 pixels right while the button is held must move the sticker more than 0.1
			// to the right.
			Script("mouse 900 300", "wait 2");
			Assert.True(sticker.position.x > at.x + 0.1f);
			// After the release, further pointer moves must leave the single prop where it was
			// dropped.
			Script("up 0", "wait 2", "mouse 300 300", "wait 2");
			Assert.True(broken);
			Assert.Single(Props);
			Assert.Equal(sticker.position, Stage.transform.Find(prop.guid).position);
		}

		[Fact]
		public void J8TheLocalFilesButtonListsTheStickerFilesAndAClickAddsOne()
		{
			StartGiphy();
			OpenEmptyStage();
			// after a search with one result, whose author a local file must not take
			Find("Stickers", "puppy");
			Script("ui Canvas/Editing/Search/Button Local Files", "wait 2");
			var results = Host.FindPath(Results).transform;
			// Three WebP files are expected in the local props folder, and the list shows one item
			// per file.
			var files = Directory.GetFiles(SearchManager.PathToLocalProps(), "*.webp");
			Assert.Equal(3, files.Length);
			Assert.Equal(files.Length, results.childCount);
			RunUntil(() => results.GetChild(0).GetComponent<AssetListItem>().webpAnimator.LoadedFirstFrame);
			Script("ui " + Results + "/Item(Clone)", "wait 30");
			var prop = Assert.Single(Props);
			Assert.Equal("streamingassets://Props/" + Path.GetFileName(files[0]), UrlOf(prop));
			Assert.Null(Stage.timeline.GetProp(prop.propName).author);
		}

		[Fact]
		public void J13TheSetDesignControlsChangeLightingEffectColoursAndBackdrop()
		{
			OpenEmptyStage();
			const string controls = "ui Canvas/Editing/Effects/Set Design Controls/Button ";
			// Pressing each of the four set design buttons once is expected to give night
			// lighting, the warm filter and colours, and the open backdrop.
			Script("ui Canvas/Editing/Button Effects", controls + "Lighting", controls + "Effect", controls + "Colors", controls + "Backdrop", "wait 2");
			var state = SetDesign.GetCurrentState();
			Assert.Equal(("night", "warm", "warm", "open"), (state.lightingSetupId, state.filterId, state.colorSchemeId, state.backdropId));
			// Night lighting is expected to lower ambient intensity to 0.1 and turn fog on.
			Assert.Equal(0.1f, RenderSettings.ambientIntensity);
			Assert.True(RenderSettings.fog);
			Assert.True(Host.FindPath("Canvas/Editing/Effects/Lighting/night").GetComponent<Toggle>().isOn);
			Assert.True(Host.FindPath("Set Design/Backdrop Open").activeSelf);
			Assert.False(Host.FindPath("Set Design/Backdrop Room").activeSelf);
			var block = new MaterialPropertyBlock();
			Host.FindPath("Set Design/Background Geometry/Backdrop").GetComponent<Renderer>().GetPropertyBlock(block);
			// The backdrop colour is set through a material property block, so it is read back
			// from the renderer's block rather than its material.
			Assert.Equal(new Color(1f, 0.8f, 0.6f), block.GetColor("_Color"));

			Assert.True(Object.FindObjectOfType<PostProcessVolume>().profile.TryGetSettings(out UserLUT lut));
			Assert.True(lut.enabled.value);
			// The warm filter enables the post-processing LUT with the second filter's texture,
			// and the effect slider then sets its blend.
			Assert.Equal(Filters.Instance.filters[1].lut, lut.lut.value);
			Host.FindPath("Canvas/Editing/Effects/Set Design Controls/Slider Effect").GetComponent<Slider>().value = 0.25f;
			Assert.Equal(0.25f, lut.blend.value);

			// Switching back to default lighting and filter must turn both the LUT and the fog
			// off.
			Script("ui Canvas/Editing/Effects/Lighting/default", "ui Canvas/Editing/Effects/Filters/default", "wait 2");
			Assert.Equal(("default", "default"), (SetDesign.GetCurrentState().lightingSetupId, SetDesign.GetCurrentState().filterId));
			Assert.False(lut.enabled.value);
			Assert.False(RenderSettings.fog);
		}

		[Fact]
		public void J20TheSceneBrowserWorksOnTheCurrentStage()
		{
			Open(Device);
			Script("ui Canvas/Title/Button Browse", "wait 2");
			var scene = Path.Combine(temp, "alice.json");
			// The stars template gets a user id by text replacement right after its version field,
			// so the credits can name alice.
			File.WriteAllText(scene, File.ReadAllText(Path.Combine(data, "StreamingAssets", "Templates", "stars.json")).Replace("{\"version\":2,", "{\"version\":2,\"userId\":\"alice\","));
			Stage.LoadFile(scene);
			Script("wait 30", "ui Canvas/Browse/Button Credits");
			Assert.True(Host.FindPath("Canvas/Browse/Credits Dialog").activeSelf);
			Assert.StartsWith("Published by alice.", Host.FindPath("Canvas/Browse/Credits Dialog/Text").GetComponent<TMPro.TMP_Text>().text);
			// After Link and Report are pressed, no confirm dialog may remain open.
			Script("ui Canvas/Browse/Button Link", "ui Canvas/Browse/Button Report");
			Assert.False(UIState.Instance.confirmDialog.gameObject.activeSelf);
			Script("ui Canvas/Browse/Button Fullscreen");
			Assert.True(Object.FindObjectOfType<FadeOutUI>().fullscreen);
			Script("key Escape");
			Assert.False(Object.FindObjectOfType<FadeOutUI>().fullscreen);
			var props = Props.Length;
			// After 600 frames of autoplay, the stage must hold the same number of props and the
			// author label must be empty.
			Script("ui Canvas/Browse/Button Back", "ui Canvas/Title/Button Autoplay", "wait 600");
			Assert.Equal((props, ""), (Props.Length, Host.FindPath("Canvas/Autoplay/Author").GetComponent<TMPro.TMP_Text>().text));
			Script("ui Canvas/Autoplay/Button Back", "ui Canvas/Title/Button Browse", "wait 2");
			Script("ui Canvas/Browse/Button Edit", "wait 2");
			Assert.Equal(UIState.State.Editing, UIState.Instance.state);
			// Editing from the browser enters editing as a remix and keeps the loaded props.
			Assert.True(UIState.Instance.remixingScene);
			Assert.Equal(props, Props.Length);
		}

		[Fact]
		public void J23SettingsAreSavedToPrefsAndTheDeviceAppAppliesThem()
		{
			Open(UIApp);
			// Six backspaces clear the video length field before typing.
			Script("ui Canvas/Editing/Button Settings", "ui Canvas/Editing/Settings/Toggle Low Quality", "ui Canvas/Editing/Settings/Video Length");
			for (int i = 0; i < 6; i++)
				Script("key Backspace");
			// Shift is held while the developer button is pressed. The typed 9999999 is expected
			// to be stored as 999999, with the x not taken.
			Script("type 9999999", "type x", "keydown LeftShift", "wait 1", "ui Canvas/Editing/Settings/Developer Settings/Button Verbose Logging", "keyup LeftShift");
			// Settings from the UI app land in the device app's prefs file, read here directly as
			// JSON.
			var prefs = JsonUtility.FromJson<Prefs>(File.ReadAllText(Path.Combine(Startup.persistentDataPathOfDeviceApp(), "prefs.json")));
			Assert.Equal((1, 999999), (prefs.low_quality_graphics, prefs.video_duration_secs));
			// The UI app also leaves .dioramaipc message files in the device app's IPC folder.
			// Their text is kept so they can be replayed later.
			var messages = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Application.persistentDataPath), Device, "IPC"), "*.dioramaipc")
				.Select(File.ReadAllText).ToArray();

			// The device app starts from its first scene; with low quality switched off, its views
			// are not interpolated.
			Open(Device, true);
			Prefs.Instance.low_quality_graphics = 0;
			var holo = Object.FindObjectOfType<LookingGlass.Holoplay>();
			Script("wait 40");
			Assert.Equal(LookingGlass.Holoplay.ViewInterpolationType.None, holo.viewInterpolation);
			var ipc = Path.Combine(Path.GetDirectoryName(Application.persistentDataPath), Device, "IPC");
			// Writing the saved messages back as new files must let the device app pick them up
			// and apply low quality and verbose logging.
			for (int i = 0; i < messages.Length; i++)
				File.WriteAllText(Path.Combine(ipc, "m" + i + ".dioramaipc"), messages[i]);
			RunUntil(() => holo.viewInterpolation == LookingGlass.Holoplay.ViewInterpolationType.EveryOther && UIState.VerboseLogging);
		}

		[Fact]
		public void J27EachTabOpensItsPanelAndSearchMode()
		{
			Open(Device);
			Script("ui Canvas/Title/Button Templates", "ui Canvas/New Scene/Button Start Empty", "wait 2");
			var search = UIState.Instance.searchManager;
			// Each tab is paired with the panel it should show and the search mode it should set;
			// null means the tab has no mode to check.
			foreach (var (tab, panel, mode) in new[] { ("Backgrounds", "Search", SearchManager.SearchMode.Background), ("Effects", "Effects", (SearchManager.SearchMode?)null),
				("Words", "Search", SearchManager.SearchMode.WordArt), ("Settings", "Settings", null), ("Depth Photos", "Search", SearchManager.SearchMode.RGBDFiles),
				("Stickers", "Search", SearchManager.SearchMode.Prop) })
			{
				Script("ui Canvas/Editing/Button " + tab, "wait 1");
				// Exactly one of the three panels must be active after each tab press.
				foreach (var p in new[] { "Search", "Effects", "Settings" })
					Assert.Equal(p == panel, Host.FindPath("Canvas/Editing/" + p).activeSelf);
				if (mode != null)
					Assert.Equal(mode.Value, search.mode);
			}
		}
	}
}
