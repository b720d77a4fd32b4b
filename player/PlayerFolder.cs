// The start: lays out the player folder so that Startup's own paths resolve: the device app's data,
// the 2D UI app's launcher two folders above it and its data beside the device app's.
using System;
using System.IO;
using Diorama;

namespace Player
{
	public static class PlayerFolder
	{
		/// <summary>The environment variable holding the device app's process id, watched by the 2D UI app.</summary>
		public const string DevicePidVariable = "DIORAMA_DEVICE_PID";

		/// <summary>The environment variable holding the 2D UI app's input script (start.sh --ui-input), which its launcher passes as --input.</summary>
		public const string UiInputVariable = "DIORAMA_UI_INPUT";

		public static string DataPath(string root, string product)
		{
			return Path.Combine(root, "app", product + "_Data");
		}

		/// <summary>Lays out root (data copied from the build, native tools linked, the UI launcher written) and returns the device app's data path.</summary>
		public static string LayOut(string root)
		{
			root = Path.GetFullPath(root);
			var device = DataPath(root, Startup.PrimaryUIName);
			foreach (var data in new[] { device, DataPath(root, Startup.SecondaryUIProductName) })
				foreach (var dir in new[] { "StreamingAssets", "Resources" })
					Copy(Path.Combine(AppContext.BaseDirectory, dir), Path.Combine(data, dir));
			var plugins = Path.Combine(device, "Plugins");
			Directory.CreateDirectory(plugins);
			foreach (var tool in new[] { "ffmpeg", "gif2webp" })
			{
				var link = Path.Combine(plugins, tool + ".exe");
				if (!File.Exists(link))
					File.CreateSymbolicLink(link, "/usr/bin/" + tool);
			}
			var launcher = Path.Combine(root, Startup.SecondaryUIPathInBuild);
			File.WriteAllText(launcher, string.Format(
				"#!/bin/sh\n# The 2D UI app: the same player as product \"{0}\"; its log goes to ui.log.\necho $$ > \"{1}/ui.pid\"\n" +
				"exec dotnet \"{2}\" --product \"{0}\" --data \"{3}\" ${{{4}:+--input \"${4}\"}} \"$@\" </dev/null >>\"{1}/ui.log\" 2>&1\n",
				Startup.SecondaryUIProductName, root, typeof(PlayerFolder).Assembly.Location, DataPath(root, Startup.SecondaryUIProductName), UiInputVariable));
			if (!OperatingSystem.IsWindows())
				File.SetUnixFileMode(launcher, (UnixFileMode)0b111_101_101);
			return device;
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(to, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
		}
	}
}
