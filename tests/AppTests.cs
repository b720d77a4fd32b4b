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
		GiphyStandIn.Server giphy;
		readonly string proxy = Environment.GetEnvironmentVariable("http_proxy");

		/// <summary>Serves http requests from the GIPHY stand-in.</summary>
		void Giphy()
		{
			giphy = GiphyStandIn.Server.Start(null, 0);
			Environment.SetEnvironmentVariable("http_proxy", giphy.ProxyUrl);
		}

		public override void Dispose()
		{
			Environment.SetEnvironmentVariable("http_proxy", proxy);
			giphy?.Dispose();
			base.Dispose();
		}

		/// <summary>The device app's main scene from a laid-out player folder, as the player builds it.</summary>
		static void Open(string temp)
		{
			var data = PlayerFolder.LayOut(Path.Combine(temp, "player"));
			Host.Reset();
			Program.Start(Startup.PrimaryUIProductName, data);
			Host.LoadSceneNow(UIState.MAIN_SCENE_NAME);
			Host.Frames(3);
		}

		/// <summary>Runs frames in real time until the condition holds (web work runs on other threads).</summary>
		static void RunUntil(Func<bool> condition)
		{
			var clock = Stopwatch.StartNew();
			while (!condition() && clock.Elapsed.TotalSeconds < 20)
			{
				Host.Frame();
				Thread.Sleep(1);
			}
			Assert.True(condition());
		}

		static T Find<T>(string path) => Host.FindPath(path).GetComponent<T>();

		[Fact]
		public void J9VoiceAddsTheFirstResultAndOpensASearch()
		{
			Giphy();
			Open(temp);
			Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Button Start Empty", "wait 10", "say add a random cat");
			var stage = UIState.Instance.stage;
			RunUntil(() => stage.timeline.props.Any(p => p.prop.videoURL.Contains("/cat01/")));
			Assert.Single(stage.timeline.props);
			Script("say search for dog");
			var results = Host.FindPath("Canvas/Editing/Search/Results").transform;
			RunUntil(() => results.Cast<Transform>().Count(t => t.gameObject.activeSelf) == 2);
			Assert.Equal("dog", UIState.Instance.searchManager.inputField.text);
		}

		[Fact]
		public void J24TheCameraLeavesTheTitlePoseAndFullscreenHidesTheUI()
		{
			Open(temp);
			var rig = UnityEngine.Object.FindObjectOfType<CameraManager>().transform;
			var holo = UnityEngine.Object.FindObjectOfType<Holoplay>();
			Assert.Equal(new Vector3(0f, 4f, 0f), rig.localPosition);
			Script("ui Canvas/Title/Button Browse", "wait 600");
			Assert.InRange(rig.localPosition.y, 0f, 0.05f);
			var yaw = rig.localEulerAngles.y;
			Script("wait 30");
			Assert.NotEqual(yaw, rig.localEulerAngles.y);
			Assert.True(Vector3.Distance(holo.cam.transform.position + new Vector3(0f, 0f, -holo.camDist), Host.FindPath("Camera Rig/Holoplay/UI Camera").transform.position) < 1e-4f);

			var ui = Find<CanvasGroup>("Canvas");
			Assert.Equal(1f, ui.alpha);
			Script("ui Canvas/Browse/Button Fullscreen", "wait 1");
			Assert.Equal(0f, ui.alpha);
			Assert.False(ui.blocksRaycasts);
		}

		[Fact]
		public void J25MusicPlaysTheIntroThenLoopsAndFollowsTheState()
		{
			Open(temp);
			var song = UnityEngine.Object.FindObjectOfType<IntroSong>();
			var source = song.GetComponent<AudioSource>();
			Assert.Null(source.clip);
			RunUntil(() => source.clip == song.loopClip);
			Assert.True(source.loop && source.isPlaying);
			Assert.Equal(1f, source.volume);
			Assert.False(song.filter.enabled);
			Script("ui Canvas/Title/Button Browse", "wait 1");
			Assert.Equal(0.6f, source.volume);
			Assert.True(song.filter.enabled);
			Script("ui Canvas/Browse/Button Fullscreen", "wait 1");
			Assert.Equal(0f, source.volume);
		}

		[Fact]
		public void J26AButtonsEventReachesTheLogOnlyAfterConsent()
		{
			var log = new StringWriter();
			var output = Host.Output;
			Host.Output = log;
			try
			{
				Open(temp);
				Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Button Start Empty", "wait 10", "ui Canvas/Editing/Button Stickers", "wait 10");
				Script("ui Canvas/Editing/Search/Search Bar/Button Search", "wait 1");
				Assert.DoesNotContain("Analytics event", log.ToString());
				Diorama.Analytics.SetConsent(true);
				Script("ui Canvas/Editing/Search/Search Bar/Button Search", "wait 1");
				Assert.Single(log.ToString().Split('\n'), l => l.Contains("Analytics event ui_used_button_edit_search {mode=Prop}"));
			}
			finally
			{
				Host.Output = output;
			}
		}
	}
}
