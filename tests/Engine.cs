using System;
using System.IO;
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

		/// <summary>Applies input-script lines, as the player does.</summary>
		protected static void Script(params string[] lines)
		{
			foreach (var line in lines)
				Host.Execute(line);
		}

		public virtual void Dispose()
		{
			Host.Reset();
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
