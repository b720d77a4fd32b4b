/*
 * Drives the device app's media paths end to end: depth photos picked, dragged and dropped;
 * images, GIFs, videos and scene files dropped on the stickers tab; local saving with a screenshot
 * and video; desktop video recording; and trailer rendering. Each test opens an empty scene
 * through the title menu and then mixes input-script lines with direct calls on the stage. It
 * waits with RunUntil wherever a file, process or texture finishes later. Inputs are made on the
 * fly from ffmpeg's test source and small textures, and outputs are checked through ffprobe's
 * width, height and frame count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Diorama;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>J15, J16, J19, J21 and J22 in the device app's main scene, as the player builds it.</summary>
	public class MediaTests : EngineTest
	{
		/// <summary>
		/// Read anew on each use, so it follows whichever UIState instance is current after Open.
		/// </summary>
		static TimelineStage Stage => UIState.Instance.stage;

		/// <summary>The device app's main scene from the player folder, editing an empty scene.</summary>
		void OpenEmpty()
		{
			Open(Device);
			// The waits give each panel frames to come up before the next button is pressed.
			Script("ui Canvas/Title/Button Templates", "wait 5", "ui Canvas/New Scene/Button Start Empty", "wait 10");
		}

		/// <summary>
		/// Renders a short 32-by-24 test pattern at 5 frames per second into the named file in the
		/// test folder. The extra arguments set its length and pixel format, and ffmpeg picks the
		/// container from the extension.
		/// </summary>
		string Write(string name, string ffmpegSource)
		{
			var path = Path.Combine(temp, name);
			Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=32x24:rate=5 {ffmpegSource} {path}").WaitForExit();
			return path;
		}

		/// <summary>A JPEG whose XMP carries a JPEG depth map, as phone cameras write it.</summary>
		static byte[] WithEmbeddedDepth(byte[] jpeg, byte[] depth)
		{
			var xmp = "http://ns.adobe.com/xap/1.0/\0<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
				+ "<rdf:Description xmlns:GDepth=\"http://ns.google.com/photos/1.0/depthmap/\" GDepth:Mime=\"image/jpeg\" GDepth:Data=\""
				+ Convert.ToBase64String(depth) + "\"/></rdf:RDF></x:xmpmeta>";
			var payload = System.Text.Encoding.ASCII.GetBytes(xmp);
			// An APP1 marker is followed by a big-endian 16-bit length that also counts its own
			// two bytes: a 1000-byte payload gives 1002, written as 0x03 0xEA. The field caps the
			// payload at 65533 bytes, which a 4-by-4 depth image keeps well under.
			var segment = new byte[] { 0xFF, 0xE1, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2) };
			// The segment goes right after the first two bytes, the start-of-image marker, ahead
			// of every other segment of the encoded image.
			return jpeg.Take(2).Concat(segment).Concat(payload).Concat(jpeg.Skip(2)).ToArray();
		}

		[Fact]
		public void J15ASelectedDepthPhotoBuildsTheMeshAndADroppedOneJoinsTheList()
		{
			OpenEmpty();
			// The sample pair, as the first listing copies it (once a process).
			foreach (var file in Directory.GetFiles(RGBDImages.streamingAssetsImgsDir()))
				File.Copy(file, Path.Combine(RGBDImages.imgsDir(), Path.GetFileName(file)), true);
			// Opens the depth tab and clicks the first result, which starts the mesh build that
			// the next wait watches for.
			Script("ui Canvas/Editing/Button Depth Photos", "wait 10", "ui Canvas/Editing/Search/Results/Item(Clone)");
			RGBDMesh mesh = null;
			// The condition assigns mesh on each pass, so it ends holding the single mesh once
			// both the mesh and its shared geometry exist.
			RunUntil(() => (mesh = RGBDImages.Instance._theOneMesh) && mesh.GetComponent<MeshFilter>().sharedMesh);
			// The sample photo is expected to give a 101-by-101 vertex grid.
			Assert.Equal(101 * 101, mesh.GetComponent<MeshFilter>().sharedMesh.vertexCount);
			Assert.EndsWith("sample.jpg", mesh.rgdbImagePath);
			// Cutoff and focus are captured before the depth slider moves, to show that changing
			// depth alone leaves both untouched.
			var (cutoff, focus) = (mesh.GetBGCutoff(), RGBDImages.Instance.GetFocus());
			Host.FindPath("Canvas/Editing/Search/Depth Sidebar/Slider Depth").GetComponent<Slider>().value = 0.8f;
			Assert.Equal(0.8f, Stage.RGBDPropState.rgbdState.DepthExtrusion);
			Assert.Equal(cutoff, mesh.GetBGCutoff());
			Assert.Equal(focus, RGBDImages.Instance.GetFocus(), 3);
			var prop = mesh.GetComponentInParent<PlaceableProp>();
			Assert.Equal(Stage.RGBDPropState.guid, prop.name);

			// Selected by a click, moved and scaled by a drag with the wheel; the sliders keep depth and cutoff.
			var (p, scale) = (prop.transform.position, prop.PropScale.x);
			// The long wait lets the camera settle before the prop's screen point is taken.
			Script("wait 900");
			var at = Camera.main.WorldToScreenPoint(p);
			// The click lands 150 pixels below the prop's projected position and must leave it as
			// the only selection.
			Script($"mouse {at.x} {at.y - 150}", "click 0", "wait 2");
			Assert.Equal(new[] { prop }, PropPlacer.Instance.SelectedProps);
			// Pressing, moving 100 pixels left and 50 down, and scrolling once while held must
			// both shift the prop left and grow its scale.
			Script("down 0", "wait 2", $"mouse {at.x - 100} {at.y - 200}", "wait 2", "scroll 1", "wait 2", "up 0", "wait 2");
			Assert.True(prop.transform.position.x < p.x - 0.1f && prop.PropScale.x > scale);
			Assert.Equal(0.8f, Host.FindPath("Canvas/Editing/Search/Depth Sidebar/Slider Depth").GetComponent<Slider>().value);
			Assert.Equal(cutoff, Host.FindPath("Canvas/Editing/Search/Depth Sidebar/Slider Cutoff").GetComponent<Slider>().value);
			Host.FindPath("Canvas/Editing/Search/Depth Sidebar/Slider Focus").GetComponent<Slider>().value = 0.9f;
			// The focus slider sets the prop's depth ratio as the placer reports it, to within
			// 0.01.
			Assert.Equal(0.9f, PropPlacer.Instance.GetZRatio(prop), 0.01f);
			Assert.Equal(prop.transform.localPosition, Stage.RGBDPropState.transformState.position);

			var photo = Path.Combine(temp, "photo.jpg");
			File.Copy(mesh.rgdbImagePath, photo);
			File.Copy(mesh.depthImagePath, Path.Combine(temp, "photo-depth.jpg"));
			// The colour copy and its "-depth" partner sit side by side in the test folder. After
			// the drop, the shown mesh is expected to switch to the imported copy, named with a
			// photo_ prefix.
			File.SetLastWriteTime(photo, DateTime.Now.AddMinutes(1));
			var shown = (mesh.rgdbImage, mesh.depthImage);
			Script("drop " + photo);
			RunUntil(() => RGBDImages.GetImageEntries().Count == 2);
			Script("wait 5");
			Assert.Equal(3, Host.FindPath("Canvas/Editing/Search/Results").transform.childCount);
			Assert.StartsWith("photo_", Path.GetFileName(mesh.rgdbImagePath));
			// The textures of the photo shown before are released.
			RunUntil(() => !(shown.rgdbImage || shown.depthImage));

			// a photo with its depth map embedded in its XMP
			var colour = new Texture2D(4, 4);
			// Sixteen pixels with a red ramp from 0 to 240 in steps of 16, so the colour image is
			// not uniform.
			colour.SetPixels32(Enumerable.Range(0, 16).Select(i => new Color32((byte)(i * 16), 40, 200, 255)).ToArray());
			var grey = new Texture2D(4, 4);
			grey.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 128, 255), 16).ToArray());
			var embedded = Path.Combine(temp, "embedded.jpg");
			// The grey depth image travels base64-encoded inside the colour JPEG's XMP, so only
			// one file is dropped and the importer must write the depth file itself.
			File.WriteAllBytes(embedded, WithEmbeddedDepth(colour.EncodeToJPG(90), grey.EncodeToJPG(90)));
			Script("drop " + embedded);
			RunUntil(() => RGBDImages.GetImageEntries().Count == 3);
			// Single also proves that the embedded import added exactly one pair, named with an
			// embedded_ prefix.
			var pair = RGBDImages.GetImageEntries().Single(e => Path.GetFileName(e.colorImageFilename).StartsWith("embedded_"));
			Assert.True(File.Exists(pair.depthImageFilename));

			Script("ui Canvas/Editing/Search/Results/Item(Clone)/Button Delete", "ui Canvas/Confirm Dialog/Button Cancel", "wait 5");
			Assert.Equal(2, RGBDImages.GetImageEntries().Count);
		}

		[Fact]
		public void J16DroppedImagesBecomeStickersAndADroppedSceneLoadsAfterAConfirm()
		{
			OpenEmpty();
			Script("ui Canvas/Editing/Button Stickers");
			var png = Path.Combine(temp, "a.png");
			File.WriteAllBytes(png, Make.Blank().EncodeToPNG());
			// Two GIFs and two videos dropped together are converted in turn.
			Script($"drop {png} {Write("b.gif", "-t 0.6")} {Write("d.gif", "-t 0.8")} {Write("c.mp4", "-t 0.6 -pix_fmt yuv420p")} {Write("e.mp4", "-t 0.8 -pix_fmt yuv420p")}");
			RunUntil(() => Stage.timeline.props.Count == 5);
			// Every dropped file, the still image included, ends up as a WebP in the app's locally
			// converted folder.
			Assert.Equal(5, Directory.GetFiles(Path.Combine(Application.persistentDataPath, "LocallyConvertedImages"), "*.webp").Length);

			// A scene file dropped on the stickers tab asks for confirmation first, so nothing
			// loads until Yes is pressed.
			Script("drop " + Path.Combine(data, "StreamingAssets", "Templates", "cat.json"), "wait 2");
			Assert.False(Stage.timeline.HasProp("cat"));
			Script("ui Canvas/Confirm Dialog/Button Yes", "wait 10");
			RunUntil(() => Stage.timeline.HasProp("cat"));

			// On the Depth Photos tab a drop goes to the depth importer alone, which cannot read a scene.
			Script("ui Canvas/Editing/Button Depth Photos", "wait 2", "drop " + Path.Combine(data, "StreamingAssets", "Templates", "stars.json"));
			// The message's text component is fetched once; the wait then polls its text for the
			// apology.
			var message = UIState.Instance.confirmDialog.message;
			RunUntil(() => message.text.StartsWith("Sorry"));
			Script("wait 10");
			Assert.False(Stage.timeline.HasProp("star"));
		}

		/// <summary>
		/// Runs ffprobe on the file and returns the stream's width, height and counted frames as
		/// one comma-separated line, such as "64,48,11". The -count_frames flag makes it decode the
		/// whole file to count.
		/// </summary>
		static string Probe(string file)
		{
			var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=width,height,nb_read_frames -of csv=p=0 {file}") { RedirectStandardOutput = true });
			return p.StandardOutput.ReadToEnd().Trim();
		}

		[Fact]
		public void J19SavingLocallyWritesTheSceneItsScreenshotAndVideoAndARemixCreditsTheAuthor()
		{
			OpenEmpty();
			Stage.LoadFile(Path.Combine(data, "StreamingAssets", "Templates", "cat.json"));
			// Save Locally writes a JSON scene, a screenshot with the same name and a video. The
			// wait is on the screenshot, and the JSON and video are checked after it.
			Script("wait 10", "ui Canvas/Editing/Button Save Locally");
			var scenes = Path.Combine(Application.persistentDataPath, "Scenes");
			RunUntil(() => Directory.GetFiles(scenes, "*.jpg").Length == 1);
			var json = Assert.Single(Directory.GetFiles(scenes, "*.json"));
			Assert.True(new FileInfo(Path.ChangeExtension(json, ".jpg")).Length > 1000);
			// The recorder's video is expected at 800 by 450 with 45 frames.
			Assert.Equal("800,450,45", Probe(Stage.GetComponent<SceneRecorder>().successfulOutputVideo));
			// With an output folder relative to the working folder, the callback gets the written file.
			var (cwd, video) = (Environment.CurrentDirectory, (string)null);
			// Changing the working folder makes the relative output folder "video" resolve inside
			// the test folder; the finally block restores it for later tests.
			Environment.CurrentDirectory = temp;
			try
			{
				var ffmpeg = Stage.GetComponent<FFMPEGRunner>();
				// The callback stores an empty string for a null result, so the wait also ends
				// when conversion fails, and the File.Exists check then fails instead.
				ffmpeg.StartCoroutine(ffmpeg.Convert(Path.ChangeExtension(json, ".jpg"), new FFMPEGRunner.Options { outputDir = "video", cb = f => video = f ?? "" }));
				RunUntil(() => video != null);
				Assert.True(File.Exists(video));
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
			}
			Assert.StartsWith("Published by me.", Stage.timeline.GetCredits());

			// Saving to the temp slot and loading it back after New must bring the cat back. A
			// different user id then makes the remix credit that user after the local author.
			Stage.SaveTemp("temp");
			Script("wait 2", "ui Canvas/Editing/Button New", "wait 2");
			Stage.LoadTemp("temp");
			Script("wait 5");
			Assert.True(Stage.timeline.HasProp("cat"));
			Stage.timeline.userId = "someone";
			Stage.OnRemixScene();
			Assert.StartsWith("Published by me, based on scenes by: someone.", Stage.timeline.GetCredits());
		}

		[Fact]
		public void J21ARecordedVideoGoesToTheDesktopWithTheSetLengthAndSize()
		{
			var home = Environment.GetEnvironmentVariable("HOME");
			try
			{
				// HOME moves into the test folder so the desktop recording lands in a folder the
				// test creates and later deletes.
				Environment.SetEnvironmentVariable("HOME", temp);
				Directory.CreateDirectory(Path.Combine(temp, "Desktop"));
				OpenEmpty();
				// The width, height and frame rate in this file, together with the one-second
				// length set next, give the expected probe of 64 by 48 with 11 frames.
				File.WriteAllText(Path.Combine(data, "StreamingAssets", "video_config.json"), "{\"fps\":10,\"total_width\":64,\"total_height\":48}");
				Prefs.Instance.video_duration_secs = 1;
				Script("ui Canvas/Editing/Button Record Video");
				// Recording passes through the Publishing state and returns to Editing when done;
				// waiting on both in order proves it actually started.
				RunUntil(() => UIState.Instance.state == UIState.State.Publishing);
				RunUntil(() => UIState.Instance.state == UIState.State.Editing);
				Assert.Equal("Recording finished", TooltipManager.Instance.label.text);
				var video = Assert.Single(Directory.GetFiles(Path.Combine(temp, "Desktop", Startup.PrimaryUIName, "VideoRecordings")));
				Assert.EndsWith(".webm", video);
				Assert.Equal("64,48,11", Probe(video));
			}
			finally
			{
				Environment.SetEnvironmentVariable("HOME", home);
			}
		}

		[Fact]
		public void J22TheTrailerRecordsEachTakeAndEncodesThemToOneMP4()
		{
			OpenEmpty();
			var trailer = UnityEngine.Object.FindObjectOfType<TrailerRecorder>();
			(trailer.framesPerSecond, trailer.resultWidth, trailer.resultHeight) = (5, 64, 36);
			// A take with no scene file records the stage as it is.
			trailer.takes.Add(new TrailerRecorder.Take { name = "stage", length = 1 });
			Script("ui Canvas/Editing/Button Record Trailer");
			// The condition probes every MP4 in the folder on each frame, so the wait ends only on
			// a file with the set size and 15 frames.
			RunUntil(() => Directory.Exists(trailer.mp4OutputFolder) && Directory.GetFiles(trailer.mp4OutputFolder, "*.mp4").Any(f => Probe(f) == "64,36,15"));
			// The rendered PNG frames stay in the output folder, named by take and frame index,
			// and fifteen of them match the pattern.
			Assert.Equal(15, Directory.GetFiles(trailer.outputFolderName, "take00?_00??.png").Length);

			// Recording again skips the rendered takes and calls back once, at the end; a preview plays them.
			var calls = 0;
			// The second RecordAll finds the takes already rendered. The extra wait after the
			// first callback catches any repeated call.
			trailer.RecordAll(() => calls++);
			RunUntil(() => calls > 0);
			Script("wait 10");
			Assert.Equal(1, calls);
			// Previewing is expected to put the UI into the Publishing state.
			trailer.PreviewTrailer();
			RunUntil(() => UIState.Instance.state == UIState.State.Publishing);
		}
	}
}
