// The start: runs one of the program's apps in the engine stand-in's frame loop. Arguments:
// --product NAME (Diorama, the device app, or Diorama UI, the 2D UI app), --data DIR (its _Data
// folder), --input FILE (an input script; without one, standard input when redirected). The device
// app runs the script and quits at its end, but not before its first frames have run (with no script,
// in real time until it quits); the 2D UI app runs its script, then in real time until the device app
// that launched it is gone. --layout ROOT lays out the player folder and prints the device app's data
// folder.
using System;
using System.Diagnostics;
using System.IO;
using Diorama;
using UnityEngine;

namespace Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "--layout")
			{
				Console.WriteLine(PlayerFolder.LayOut(args[1]));
				return 0;
			}
			string input = null, product = Startup.PrimaryUIProductName, data = null;
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i] == "--input")
					input = args[i + 1];
				else if (args[i] == "--product")
					product = args[i + 1];
				else if (args[i] == "--data")
					data = args[i + 1];
			}
			var first = Start(product, data ?? Path.Combine(AppContext.BaseDirectory, product + "_Data"));
			Host.LoadSceneNow(first);
			if (product == Startup.SecondaryUIProductName)
			{
				RunScript(input != null ? File.OpenText(input) : null);
				RunWhileAlive(Environment.GetEnvironmentVariable(PlayerFolder.DevicePidVariable));
				return 0;
			}
			var script = input != null ? File.OpenText(input) : Console.IsInputRedirected ? Console.In : null;
			if (script == null)
			{
				Host.Run();
				return 0;
			}
			RunScript(script);
			// An empty or ended script still lets Startup's Start run: a second start hands its link over.
			Host.Frames(FirstFrames - Time.frameCount);
			Host.Quit();
			return 0;
		}

		/// <summary>The frames the device app runs at least, whatever its script: Startup's Start and the frame after it.</summary>
		const int FirstFrames = 2;

		/// <summary>Applies the input script's lines until it ends or the app quits.</summary>
		static void RunScript(TextReader script)
		{
			string line;
			while (script != null && !Host.quitRequested && (line = script.ReadLine()) != null)
				Host.Execute(line);
		}

		/// <summary>Sets the product and its data folder and registers its scenes; returns the first scene's name.</summary>
		public static string Start(string product, string dataPath)
		{
			Application.productName = product;
			Application.dataPath = Path.GetFullPath(dataPath);
			if (product == Startup.SecondaryUIProductName)
			{
				Scenes.RegisterUI();
				return UIState.MAIN_SCENE_NAME;
			}
			Environment.SetEnvironmentVariable(PlayerFolder.DevicePidVariable, Environment.ProcessId.ToString());
			Scenes.RegisterDevice();
			return "Startup";
		}

		/// <summary>Runs frames in real time until the app quits or the device app's process is gone.</summary>
		static void RunWhileAlive(string pid)
		{
			Process device = null;
			try
			{
				device = Process.GetProcessById(int.Parse(pid));
			}
			catch (Exception)
			{
			}
			while (!Host.quitRequested)
			{
				Host.Frame();
				if (Time.frameCount % 30 == 0 && (device == null || device.HasExited))
					Application.Quit();
			}
			Host.Quit();
		}
	}
}
