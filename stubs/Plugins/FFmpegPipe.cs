// Stand-in for the FFmpegOut asset: FFmpegPreset and FFmpegPipe, an ffmpeg process reading raw RGBA frames from standard input.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace FFmpegOut
{
	public enum FFmpegPreset
	{
		VP9Fastest
	}

	public static class FFmpegPresetExtensions
	{
		public static string GetSuffix(this FFmpegPreset preset)
		{
			return ".webm";
		}

		public static string GetOptions(this FFmpegPreset preset)
		{
			return "-c:v libvpx-vp9 -pix_fmt yuv420p";
		}
	}

	public sealed class FFmpegPipe
	{
		/// <summary>The ffmpeg program; the one on the PATH when it is not set or not there.</summary>
		public static string ExecutablePath { get; set; } = "ffmpeg";

		readonly Process process;
		readonly Stream input;

		/// <summary>Starts ffmpeg encoding width x height RGBA frames (bottom row first, as Unity reads them) at fps into outputPath.</summary>
		public FFmpegPipe(string outputPath, int width, int height, int fps, FFmpegPreset preset, string extraOptions)
		{
			var args = string.Format(CultureInfo.InvariantCulture,
				"-y -loglevel error -f rawvideo -pix_fmt rgba -s {0}x{1} -r {2} -i - -vf vflip {3} {4} \"{5}\"",
				width, height, fps, preset.GetOptions(), extraOptions ?? "", outputPath);
			var exe = string.IsNullOrEmpty(ExecutablePath) || !File.Exists(ExecutablePath) ? "ffmpeg" : ExecutablePath;
			var info = new ProcessStartInfo(exe, args)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
			};
			process = Process.Start(info);
			input = process.StandardInput.BaseStream;
		}

		public void Write(byte[] data)
		{
			input.Write(data, 0, data.Length);
		}

		/// <summary>Ends the input and waits for ffmpeg to finish the file.</summary>
		public void Close()
		{
			try
			{
				input.Close();
			}
			catch (IOException)
			{
			}
			process.WaitForExit();
			process.Dispose();
		}
	}
}
