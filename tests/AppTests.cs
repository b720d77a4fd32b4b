/*
 * Tests the device app end to end, plus several single components, through EngineTest's Open,
 * Script, RunUntil and Host.Build. Script takes command strings such as "ui <path>", "wait <n>",
 * "say", "mouse", "hover", "click", "key" and "drop". Tests that touch GIPHY call StartGiphy
 * first. Their expected URLs come from GiphyStandIn.Server.WebpUrl, so the ids they name (cat01,
 * hello01, gone01) are the ids in the media path. Assertions read component fields, transforms and
 * captured output directly after a known number of waits or once a RunUntil condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Diorama;
using LookingGlass;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>J9, J24, J25, J26, J28 and J30: voice, camera and fullscreen, music, analytics, scene components, GIPHY tools.</summary>
	public class AppTests : EngineTest
	{
		/// <summary>
		/// Looks the component up by scene path on every call, so it finds objects in the scene
		/// opened last, as after the second Open in J24.
		/// </summary>
		static T Find<T>(string path) => Host.FindPath(path).GetComponent<T>();

		[Fact]
		public void J9VoiceAddsTheFirstResultAndOpensASearch()
		{
			StartGiphy();
			Open(Device);
			// The lookup searches stickers even after the Words tab searched the word-art pack.
			Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Button Start Empty", "wait 10", "ui Canvas/Editing/Button Words", "say add a random cat");
			var stage = UIState.Instance.stage;
			RunUntil(() => stage.timeline.props.Any(p => p.prop.videoURL.Contains("/cat01/")));
			// The voice command adds exactly one prop to the empty scene.
			Assert.Single(stage.timeline.props);
			// The placed prop's overlay canvas takes the sticker's size (ResizeCanvasToBounds, 100 pixels a unit).
			var prop = stage.GetComponentInChildren<PlaceableProp>();
			Script("wait 30");
			// Worked example: bounds of 1.2 by 0.8 units give an expected sizeDelta of 120 by 80.
			// Only x and y are compared; depth is dropped.
			var size = prop._propRenderer.bounds.size * 100f;
			Assert.Equal(new Vector2(size.x, size.y), ((RectTransform)prop.transform.Find("Canvas")).sizeDelta);
			// "add an" is a prefix of whole words: "animal" is searched, and its first result is the cat.
			Script("say add an animal");
			// The second add lands in the current keyframe's prop states, raising their count from
			// one to two.
			RunUntil(() => stage.timeline.keyframes[stage.CurrentKeyframeIndex()].propStates.Count == 2);
			// Speech goes on after the controller is disabled and enabled again; from the Effects tab, the sticker search opens with the results.
			var speech = UnityEngine.Object.FindObjectOfType<SpeechController>();
			speech.enabled = false;
			Script("wait 2");
			speech.enabled = true;
			Script("ui Canvas/Editing/Button Effects", "say search for puppy");
			var results = Host.FindPath("Canvas/Editing/Search/Results").transform;
			// Waits for both the typed query and exactly one active child under Results; inactive
			// result slots are not counted.
			RunUntil(() => UIState.Instance.searchManager.inputField.text == "puppy" && results.Cast<Transform>().Count(t => t.gameObject.activeInHierarchy) == 1);
		}

		[Fact]
		public void J24TheCameraLeavesTheTitlePoseAndFullscreenHidesTheUI()
		{
			Open(Device);
			var rig = UnityEngine.Object.FindObjectOfType<CameraManager>().transform;
			var holo = UnityEngine.Object.FindObjectOfType<Holoplay>();
			// (0, 6, 0) is the rig's local position on the title screen, before any menu is
			// chosen.
			Assert.Equal(new Vector3(0f, 6f, 0f), rig.localPosition);
			Script("ui Canvas/Title/Button Browse", "wait 600");
			// After Browse and 600 waits, the rig has come down to within 0.1 of height zero.
			Assert.InRange(rig.localPosition.y, 0f, 0.1f);
			var yaw = rig.localEulerAngles.y;
			Script("wait 30");
			// The yaw still changes after that, so the rig keeps turning once it has arrived.
			Assert.NotEqual(yaw, rig.localEulerAngles.y);
			// The UI camera sits camDist behind the Holoplay camera along world z, to within 1e-4.
			Assert.True(Vector3.Distance(holo.cam.transform.position + new Vector3(0f, 0f, -holo.camDist), Host.FindPath("Camera Rig/Holoplay/UI Camera").transform.position) < 1e-4f);

			GameObject hint = null;
			Holoplay copy = null;
			// Adds a HideOnFullscreen object and a second Holoplay that copies the first through
			// CopyCapture. The copy starts at size 9, and the checks below expect it to take
			// holo's position and size once fullscreen is on.
			Host.Build(() =>
			{
				hint = new GameObject("Hint", typeof(HideOnFullscreen));
				copy = new GameObject("Copy").AddComponent<Holoplay>();
				copy.size = 9f;
				copy.gameObject.AddComponent<CopyCapture>().holoplay = holo;
			});
			var ui = Find<CanvasGroup>("Canvas");
			Assert.Equal(1f, ui.alpha);
			// One wait after the Fullscreen button, the canvas group is invisible, no longer
			// blocks raycasts, and the hint object is deactivated.
			Script("ui Canvas/Browse/Button Fullscreen", "wait 1");
			Assert.Equal(0f, ui.alpha);
			Assert.False(ui.blocksRaycasts);
			Assert.False(hint.activeSelf);
			Assert.Equal(holo.transform.position, copy.transform.position);
			Assert.Equal(holo.size, copy.size);

			// 3D by default; the "2D" quality level shows the stage in 2D, the UI camera in front
			Assert.False(holo.preview2D);
			// Environment variables are process-wide, so this one is cleared right after the
			// second Open to keep later tests from starting in the 2D level.
			Environment.SetEnvironmentVariable("UNITY_QUALITY", "2D");
			Open(Device);
			Environment.SetEnvironmentVariable("UNITY_QUALITY", null);
			Assert.True(UnityEngine.Object.FindObjectOfType<Holoplay>().preview2D);
			Assert.Equal(10f, Find<Camera>("Camera Rig/Holoplay/UI Camera").depth);
		}

		[Fact]
		public void J25MusicPlaysTheIntroThenLoopsAndFollowsTheState()
		{
			Open(Device);
			var song = UnityEngine.Object.FindObjectOfType<IntroSong>();
			var source = song.GetComponent<AudioSource>();
			// There is no clip right after opening, and the wait below ends only when the loop
			// clip is assigned.
			Assert.Null(source.clip);
			RunUntil(() => source.clip == song.loopClip);
			Assert.True(source.loop && source.isPlaying);
			// Title screen: full volume and the filter off.
			Assert.Equal(1f, source.volume);
			Assert.False(song.filter.enabled);
			Script("ui Canvas/Title/Button Browse", "wait 1");
			// Browse lowers the volume to 0.6 and enables the filter; fullscreen then mutes it
			// entirely.
			Assert.Equal(0.6f, source.volume);
			Assert.True(song.filter.enabled);
			Script("ui Canvas/Browse/Button Fullscreen", "wait 1");
			Assert.Equal(0f, source.volume);
		}

		[Fact]
		public void J26AButtonsEventReachesTheLogOnlyAfterConsent()
		{
			// App output goes into this writer so the analytics lines can be searched. The finally
			// block restores it even when an assertion fails.
			var log = new StringWriter();
			var output = Host.Output;
			Host.Output = log;
			try
			{
				// The first start asks; No keeps events out of the log.
				string[] credits = { "ui Canvas/Title/Button Credits", "ui Canvas/Credits/Button Back" };
				Open(Device, askConsent: true);
				// Cancel answers No. The rest visits credits, an empty scene, the sticker search
				// and Flip, so several events would be logged if consent allowed them.
				Script("ui Canvas/Confirm Dialog/Button Cancel", credits[0], credits[1], "ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Button Start Empty", "wait 10", "ui Canvas/Editing/Button Stickers", "wait 10");
				Script("ui Canvas/Editing/Search/Search Bar/Button Search", "ui Canvas/Editing/Button Flip", "wait 1");
				Host.Quit();
				Assert.DoesNotContain("Analytics event", log.ToString());
				// Asked again once the answer is gone; Yes lets them in, and the next start does not ask.
				Diorama.Analytics.Clear();
				Open(Device, askConsent: true);
				Script("ui Canvas/Confirm Dialog/Button Yes", credits[0], credits[1], "ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Templates/Template(Clone)", "wait 10", "ui Canvas/Editing/Button Flip");
				Host.Quit();
				// Exactly one line may name edit_used_template. The first run started an empty
				// scene without consent, so only the second run's template adds one.
				Assert.Single(log.ToString().Split('\n'), l => l.Contains("Analytics event edit_used_template"));
				Assert.Contains("Analytics event ui_used_button_titlescreen_credits", log.ToString());
				// The pattern needs quit=True before used_flip=True inside the finished_editing
				// braces; the second run pressed Flip and then quit.
				Assert.Matches("Analytics event finished_editing \\{.*quit=True.*used_flip=True", log.ToString());
				// A later start sends game_start; a link's scene is sent as opened from the gallery.
				Open(Device, fromFirstScene: true, askConsent: true);
				// The dialog stays hidden because consent was already given.
				Assert.False(UIState.Instance.confirmDialog.gameObject.activeSelf);
				Assert.Contains("Analytics event game_start", log.ToString());
				// Copies a template into the Scenes folder under persistent data, so that loading
				// guid "stars" finds a saved scene.
				Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Scenes"));
				File.Copy(Path.Combine(data, "StreamingAssets", "Templates", "stars.json"), Path.Combine(Application.persistentDataPath, "Scenes", "stars.json"));
				UIState.Instance.OnLoadTimeline("stars");
				Assert.Contains("Analytics event opened_scene_from_gallery {guid=stars}", log.ToString());
			}
			finally
			{
				Host.Output = output;
			}
		}

		[Fact]
		public void J28SelectableObjectsAreSelectedOneAtATimeAndSendHoverEventsExceptWhileSelected()
		{
			// Records every hover and selection event in order, tagged with the object's name.
			var log = new System.Collections.Generic.List<string>();
			SelectableObject a = null, b = null;
			Host.Build(() =>
			{
				var cam = new GameObject("Camera").AddComponent<Camera>();
				cam.tag = "MainCamera";
				cam.transform.position = new Vector3(0f, 0f, -10f);
				foreach (var (name, x) in new[] { ("A", -2f), ("B", 2f) })
				{
					var go = new GameObject(name);
					go.transform.position = new Vector3(x, 0f, 0f);
					go.AddComponent<BoxCollider>();
					var s = go.AddComponent<SelectableObject>();
					(s.onHoverEnter, s.onHoverExit, s.onSelect, s.onUnselect) = (new(), new(), new(), new());
					s.onHoverEnter.AddListener(() => log.Add("enter " + name));
					s.onHoverExit.AddListener(() => log.Add("exit " + name));
					s.onSelect.AddListener(() => log.Add("select " + name));
					s.onUnselect.AddListener(() => log.Add("unselect " + name));
					if (name == "A")
						a = s;
					else
						b = s;
				}
				// Only B toggles, so a second click on B unselects it, while A stays a plain
				// selectable.
				b.toggle = true;
			});
			// a click off every collider selects nothing; a click on one selects it and unselects the other
			Script("wait 1", "mouse 5 5", "click 0", "wait 1", "hover A", "wait 1", "click 0", "wait 1", "hover B", "wait 1", "click 0", "wait 1");
			// Trace: the click at (5, 5) hits no collider and logs nothing. Hover A and click: A
			// is entered and selected. Hovering B logs enter B but no exit A, since A is selected.
			// The click selects B and unselects A.
			Assert.Equal(new[] { "enter A", "select A", "enter B", "select B", "unselect A" }, log);
			Assert.Same(b, SelectableObjectManager.instance.currentSelectedObject);
			// a click on a selected toggle unselects it
			Script("hover A", "wait 1", "hover B", "wait 1", "click 0", "wait 1");
			// Trace: A, no longer selected, logs enter A. Moving to B logs exit A but no enter B,
			// since B is selected. The click on toggle B unselects it and leaves nothing selected.
			Assert.Equal(new[] { "enter A", "exit A", "unselect B" }, log.Skip(5));
			Assert.Null(SelectableObjectManager.instance.currentSelectedObject);
		}

		[Fact]
		public void J28GalleryThumbnailUnfoldsOnOAndFoldsOnP()
		{
			GameObject back = null, image = null;
			Host.Build(() =>
			{
				var g = new GameObject("Thumbnail").AddComponent<GalleryThumbnail>();
				(g.back, g.bottom, g.image) = (back = new GameObject("Back"), new GameObject("Bottom"), image = new GameObject("Image"));
			});
			// One wait after O, the back is only partly open, at 0.78 in x.
			Script("wait 1", "key O", "wait 1");
			Assert.Equal(0.78f, back.transform.localScale.x, 2);
			Script("wait 120");
			Assert.Equal(Vector3.one, back.transform.localScale);
			// DeltaAngle turns localEulerAngles, read in 0 to 360, into a signed angle; a stored
			// 280 reads as -80, as checked after P.
			Assert.Equal(0f, Mathf.DeltaAngle(0f, image.transform.localEulerAngles.x), 2);
			Script("key P", "wait 120");
			Assert.Equal(-80f, Mathf.DeltaAngle(0f, back.transform.localEulerAngles.x), 2);
			Assert.Equal(-87f, Mathf.DeltaAngle(0f, image.transform.localEulerAngles.x), 2);
		}

		[Fact]
		public void J28ARightClickSubmitsAButtonMarkedAsARightClick()
		{
			var clicks = new System.Collections.Generic.List<bool>();
			Host.Build(() =>
			{
				Make.EventSystem<CustomInputModule>();
				var button = Make.Button("Button", Make.Canvas("Canvas").transform, "Next");
				// With RightClickAlsoClicks, a right press invokes onClick too. The listener
				// records whether each click was a right click.
				button.gameObject.AddComponent<ButtonOtherClicks>().RightClickAlsoClicks = true;
				button.onClick.AddListener(() => clicks.Add(CustomInputModule.IsRightClick()));
			});
			Script("wait 1", "ui Canvas/Button", "wait 1", "hover Canvas/Button", "click 1", "wait 1");
			// The "ui" command clicks with the left button and records false; hover plus "click 1"
			// records true.
			Assert.Equal(new[] { false, true }, clicks);
			// The right-click flag is clear again once the click has been handled.
			Assert.False(CustomInputModule.IsRightClick());
		}

		[Fact]
		public void J28OverlaysFollowTheirTargetTheMouseAndTheCamera()
		{
			RectTransform target = null, cursor = null;
			Transform copy = null, floating = null;
			Camera cam = null;
			Host.Build(() =>
			{
				cam = new GameObject("Holoplay").AddComponent<Holoplay>().cam;
				target = Make.UI("Target", null, 0f, 0f, 200f, 100f);
				target.position = new Vector3(1f, 2f, 3f);
				var c = new GameObject("Copy").AddComponent<CopyRectTransform>();
				c.target = target;
				copy = c.transform;
				cursor = Make.UI("Cursor", Make.Canvas("Canvas").transform);
				cursor.gameObject.AddComponent<CursorOverlay>();
				floating = new GameObject("Floating").AddComponent<FloatingUIRotation>().transform;
				floating.position = new Vector3(0f, 1f, 0f);
			});
			Script("mouse 100 50", "wait 2");
			// The copy takes the target's position, moved 0.02 toward negative z.
			Assert.Equal(new Vector3(1f, 2f, 3f - 0.02f), copy.position);
			// The 200 by 100 target gives a scale of (2, 1, 1).
			Assert.Equal(new Vector3(2f, 1f, 1f), copy.localScale);
			// The cursor overlay's anchored position equals the mouse position (100, 50).
			Assert.Equal(new Vector2(100f, 50f), cursor.anchoredPosition);
			// A dot of -1 means the floating object's forward points straight away from the point
			// 0.9 below and 2.08 behind the camera, in the camera's local space.
			var toPoint = (cam.transform.TransformPoint(new Vector3(0f, -0.9f, -2.08f)) - floating.position).normalized;
			Assert.Equal(-1f, Vector3.Dot(floating.forward, toPoint), 3);
		}

		[Fact]
		public void J28TextureAnimatorsScrollWithTime()
		{
			RawImage raw = null;
			MeshRenderer quad = null;
			Host.Build(() =>
			{
				raw = Make.UI<RawImage>("Raw", Make.Canvas("Canvas").transform);
				raw.gameObject.AddComponent<AnimateUVRect>();
				quad = Make.Quad("Pattern", null);
				quad.transform.localScale = new Vector3(3f, 2f, 1f);
				quad.gameObject.AddComponent<PatternTexture>().animationOffset = new Vector2(1f, 0f);
			});
			Script("wait 30");
			var first = raw.uvRect;
			var block = new MaterialPropertyBlock();
			quad.GetPropertyBlock(block);
			// The quad's tiling follows its 3 by 2 scale, and with animationOffset (1, 0) its x
			// offset equals Time.time.
			Assert.Equal(new Vector4(3f, 2f, Time.time, 0f), block.GetVector("_MainTex_ST"));
			Script("wait 30");
			Assert.Equal(new Vector2(0.05f, 0.05f), raw.uvRect.size);
			// Between two reads 30 waits apart, the uv rect keeps a size of 0.05 while its centre
			// moves 0.25 in x.
			Assert.Equal(0.25f, raw.uvRect.center.x - first.center.x, 3);
		}

		[Fact]
		public void J28DragTestListsDroppedFilesAndPerfTestShowsItsChildrenLate()
		{
			Text text = null;
			GameObject child = null;
			Host.Build(() =>
			{
				var go = new GameObject("Drag", typeof(FileDragAndDrop));
				text = Make.UI<Text>("Text", Make.Canvas("Canvas").transform);
				go.AddComponent<DragTest>().text = text;
				var perf = new GameObject("Perf").AddComponent<PerfTest>();
				child = new GameObject("Content");
				child.transform.SetParent(perf.transform);
				child.SetActive(false);
			});
			// Right after the build, before any drop, the text already holds this entry.
			Assert.Contains("Dropped 1 files at: (1.00, 1.00)\nfoo", text.text);
			Script("drop /x/a.png /x/b.gif", "wait 55");
			Assert.Contains("Dropped 2 files at:", text.text);
			// Each dropped path is listed on its own line, ending with a newline.
			Assert.EndsWith("/x/a.png\n/x/b.gif\n", text.text);
			// The PerfTest child is still inactive after the drop and 55 waits, and active 10
			// waits later.
			Assert.False(child.activeSelf);
			Script("wait 10");
			Assert.True(child.activeSelf);
		}

		[Fact]
		public void J30GifySearchTestPlacesEveryResultOnASpiral()
		{
			StartGiphy();
			// Animators loading at once: each callback gets its own image's aspect, once.
			var aspects = new System.Collections.Generic.List<(string, float)>();
			WebPAnimator[] loaders = null;
			// Two animators load at the same time, each with a callback tagged by its own name, so
			// crossed answers would show up below.
			Host.Build(() => loaders = new[] { new GameObject("hello01").AddComponent<WebPAnimator>(), new GameObject("star01").AddComponent<WebPAnimator>() });
			foreach (var a in loaders)
				a.LoadURL(GiphyStandIn.Server.WebpUrl(a.name), aspect => aspects.Add((a.name, aspect)));
			Host.Build(() =>
			{
				var quad = Make.Quad("Search", null);
				quad.gameObject.AddComponent<GIFYSearch>();
				quad.gameObject.AddComponent<WebPAnimator>()._targetComponent = quad;
				quad.gameObject.AddComponent<GIFYSearchTest>().searchTerm = "cat animal";
			});
			GIFYSearchTest[] placed = null;
			bool Shows(Renderer r)
			{
				var block = new MaterialPropertyBlock();
				r.GetPropertyBlock(block);
				// True once the property block holds a _MainTex, through UnityEngine.Object's
				// implicit bool conversion.
				return block.GetTexture("_MainTex");
			}
			// Waits for two GIFYSearchTest objects, the one built above included, each showing a
			// texture.
			RunUntil(() => (placed = UnityEngine.Object.FindObjectsOfType<GIFYSearchTest>()).Length == 2 && placed.All(p => Shows(p.GetComponent<MeshRenderer>())));
			// Worked example: WebpUrl("cat01") splits on '/' into "http:", "", "media.giphy.com",
			// "media", "cat01" and "giphy.webp", so [^2] is cat01.
			Assert.Equal(new[] { "/cat01/", "/catdog01/" }, placed.OrderBy(p => p.transform.position.x).Select(p => "/" + p.singleURL.Split('/')[^2] + "/"));
			// Rounded to four places, the first result sits at x 0 and the second at x 0.05.
			Assert.Equal(new[] { 0f, 0.05f }, placed.Select(p => p.transform.position.x).OrderBy(x => x).Select(x => (float)Math.Round(x, 4)));
			// Each name appears exactly once with its own aspect: 2 for hello01 and 1 for star01.
			Assert.Equal(new[] { ("hello01", 2f), ("star01", 1f) }, aspects.OrderBy(a => a.Item1));
		}

		[Fact]
		public void J30TimelineLocalDownloadsTheImagesAndRewritesTheTimeline()
		{
			var giphy = StartGiphy();
			// t.json and the Images folder are written under StreamingAssets in
			// Application.dataPath.
			var assets = Path.Combine(Application.dataPath, "StreamingAssets");
			Directory.CreateDirectory(Path.Combine(assets, "Images"));
			var json = Path.Combine(assets, "t.json");
			// The second image is missing on the server: its prop keeps its URL and no file is written.
			File.WriteAllText(json, "{\"version\":2,\"props\":[{\"name\":\"cat\",\"prop\":{\"mode\":1,\"videoURL\":\"" + GiphyStandIn.Server.WebpUrl("cat01") + "\"}},"
				+ "{\"name\":\"gone\",\"prop\":{\"mode\":1,\"videoURL\":\"" + GiphyStandIn.Server.WebpUrl("gone01") + "\"}}],\"keyframes\":[]}");
			Host.Build(() =>
			{
				var t = new GameObject("Local").AddComponent<TimelineLocal>();
				(t.saPathToChange, t.saPathToSaveImages) = ("t.json", "Images");
			});
			RunUntil(() => File.ReadAllText(json).Contains("streamingassets://Images/giphy_cat01.webp"));
			// The saved bytes equal the catalogue entry's WebP data exactly as served.
			Assert.Equal(giphy.Catalogue.Entries.First(e => e.Id == "cat01").Webp, File.ReadAllBytes(Path.Combine(assets, "Images", "giphy_cat01.webp")));
			// The server answers 404 for an id its catalogue lacks, so the prop named gone keeps
			// its media URL.
			Assert.Equal(GiphyStandIn.Server.WebpUrl("gone01"), TimelineSerialization.FromJSON(File.ReadAllText(json)).GetProp("gone").videoURL);
			Assert.False(File.Exists(Path.Combine(assets, "Images", "giphy_gone01.webp")));
		}
	}
}
