/*
 * Starts the device app from the player folder under temp, then checks the single-instance lock,
 * the launched UI app, and how a scene link passed to a second process is handled. The UI app is
 * found through the pid it writes to ui.pid, and its readiness through a line in ui.log; the tests
 * poll both.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Diorama;
using Player;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>J1 and J2: the device app started from the player folder the start command lays out.</summary>
	public class StartTests : EngineTest
	{
		string root => Path.Combine(temp, "player");

		/// <summary>Runs the device app from its first scene until the main scene shows.</summary>
		void StartDevice()
		{
			Open(Device, true);
		}

		static Process UIAppProcess(string root)
		{
			var pidFile = Path.Combine(root, "ui.pid");
			// Polls every 50 ms for up to 200 tries, about 10 s, then waits another 100 ms before
			// reading; if the file never appears, ReadAllText throws.
			for (int i = 0; i < 200 && !File.Exists(pidFile); i++)
				Thread.Sleep(50);
			Thread.Sleep(100);
			return Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
		}

		[Fact]
		public void J1TheDeviceAppHoldsTheLockLaunchesTheUIAppAndShowsTheTitle()
		{
			StartDevice();
			Assert.Equal(UIState.State.Title, UIState.Instance.state);
			Assert.True(IPC.IsInstanceAlreadyRunning());
			var ui = UIAppProcess(root);
			Assert.False(ui.HasExited);
			var log = Path.Combine(root, "ui.log");
			for (int i = 0; i < 200 && !File.ReadAllText(log).Contains("watching *.dioramaipc_state"); i++)
				Thread.Sleep(50);
			Assert.Contains("watching *.dioramaipc_state", File.ReadAllText(log));
		}

		[Fact]
		public void J2ASecondStartWithALinkHandsItToTheFirstAndQuits()
		{
			StartDevice();
			var guid = "0f1e2d3c";
			var scenes = Path.Combine(Application.persistentDataPath, "Scenes");
			Directory.CreateDirectory(scenes);
			// The scene is the stars template with a userId of alice inserted after the version
			// field, and the credits text later reports that userId.
			File.WriteAllText(Path.Combine(scenes, guid + ".json"), File.ReadAllText(Path.Combine(data, "StreamingAssets", "Templates", "stars.json")).Replace("{\"version\":2,", "{\"version\":2,\"userId\":\"alice\","));
			var script = Path.Combine(temp, "second.txt");
			File.WriteAllText(script, "wait 600\n");
			var second = Process.Start("dotnet", new[] { typeof(Program).Assembly.Location, "--product", "Diorama", "--data", data, "--input", script, "hashtagcontent://scene/" + guid });
			// The second process runs a 600-frame script with the link as its last argument; it
			// must exit within 20 s, and the first app then loads the scene.
			Assert.True(second.WaitForExit(20000));
			var stage = UIState.Instance.stage;
			RunUntil(() => stage.timeline.HasProp("star"));
			Assert.True(stage.timeline.HasProp("heart"));
			Assert.NotNull(stage.transform.Find("star-1"));
			// Shown in the scene browser, with its credits.
			Assert.Equal(UIState.State.Browsing, UIState.Instance.state);
			Script("ui Canvas/Browse/Button Credits");
			Assert.StartsWith("Published by alice.", Host.FindPath("Canvas/Browse/Credits Dialog/Text").GetComponent<TMPro.TMP_Text>().text);
		}
	}
}
