using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Diorama;
using Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>Starts each test on a fresh engine: no objects, time at zero, fixed frame steps, its own data folders.</summary>
	public abstract class EngineTest : IDisposable
	{
		static readonly string root = Path.Combine(Path.GetTempPath(), "program-tests");
		protected readonly string temp;

		protected EngineTest()
		{
			temp = Path.Combine(root, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(temp, "tmp"));
			Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(temp, "tmp"));
			Environment.SetEnvironmentVariable("UNITY_PERSISTENT_ROOT", Path.Combine(temp, "persistent"));
			Application.dataPath = Path.Combine(temp, "Player_Data");
			Directory.CreateDirectory(Application.dataPath);
			Host.Reset();
			// The program's own cache outlives a scene; a test starts like a new process.
			Diorama.ImageCache.Clear();
			Host.RealTime = false;
			Host.RegisterScene("Test", () => { });
			Host.LoadSceneNow("Test");
		}

		protected static readonly string Device = Startup.PrimaryUIProductName, UIApp = Startup.SecondaryUIProductName;

		/// <summary>The device app's data path in the player folder laid out in the test's folder, as the start lays it out.</summary>
		protected string data;

		/// <summary>Starts an app (product Diorama or Diorama UI) from the player folder and opens its main scene, or its first scene, as the player does;
		/// unless askConsent, analytics consent is answered (no) beforehand, as on a later start.</summary>
		protected void Open(string product, bool fromFirstScene = false, bool askConsent = false)
		{
			data ??= PlayerFolder.LayOut(Path.Combine(temp, "player"));
			Host.Reset();
			var first = Program.Start(product, Path.Combine(data, "..", product + "_Data"));
			if (!askConsent)
				Diorama.Analytics.SetConsent(false);
			Host.LoadSceneNow(fromFirstScene ? first : UIState.MAIN_SCENE_NAME);
			RunUntil(() => Host.ActiveScene == UIState.MAIN_SCENE_NAME && UIState.Instance);
			Host.Frames(3);
		}

		/// <summary>Runs frames in real time, so web requests, processes and file watchers work meanwhile, until the condition holds; fails after a minute.</summary>
		protected static void RunUntil(Func<bool> condition)
		{
			var clock = Stopwatch.StartNew();
			while (!condition() && clock.Elapsed.TotalSeconds < 60)
			{
				Host.Frame();
				Thread.Sleep(3);
			}
			Assert.True(condition());
		}

		/// <summary>Applies input-script lines, as the player does.</summary>
		protected static void Script(params string[] lines)
		{
			foreach (var line in lines)
				Host.Execute(line);
		}

		GiphyStandIn.Server giphy;
		readonly string proxy = Environment.GetEnvironmentVariable("http_proxy");

		/// <summary>Starts the GIPHY stand-in on a free loopback port and points the app's web requests at it.</summary>
		protected GiphyStandIn.Server StartGiphy()
		{
			giphy = GiphyStandIn.Server.Start(null, 0);
			Environment.SetEnvironmentVariable("http_proxy", giphy.ProxyUrl);
			return giphy;
		}

		public virtual void Dispose()
		{
			// The 2D UI app a started device app launched, the IPC watcher and the stand-in go with the test.
			var pid = Path.Combine(temp, "player", "ui.pid");
			if (File.Exists(pid))
				try
				{
					var ui = Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim()));
					ui.Kill();
					ui.WaitForExit(5000);
				}
				catch (ArgumentException)
				{
				}
			IPC.StopListening();
			giphy?.Dispose();
			Environment.SetEnvironmentVariable("http_proxy", proxy);
			Host.Reset();
			Application.productName = "Player";
			try
			{
				Directory.Delete(temp, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
