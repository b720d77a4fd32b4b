/*
 * Converts a video file into an animated, looping WebP with ffmpeg's libwebp encoder on a
 * background thread. Convert waits for this instance's previous run and records the input and
 * output directory in static fields that ThreadFunc reads. It shows a progress dialog while the
 * thread runs and passes the output path, or null, to options.cb.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Diorama
{
	[ExecuteInEditMode]
	public class Mp4Converter : MonoBehaviour
	{
		private bool running;
		private static string inputFile;
		private static string outputDir;
		private static string outputFile;

		public IEnumerator Convert(string inputFile, Options options)
		{
			if (!File.Exists(inputFile))
				throw new System.Exception("file does not exist: " + inputFile);

			// A conversion already running is waited for, so files dropped together convert in
			// turn.
			while (running)
				yield return null;

			if (options == null || string.IsNullOrEmpty(options.outputDir))
				throw new System.Exception("options must have outputDir");

			Mp4Converter.inputFile = inputFile;

            outputDir = options.outputDir;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			var dialog = UIState.GetConfirmDialog();
			if (dialog)
				dialog.Show("Processing your video...", null, null);

			running = true;

			try
			{
				yield return ProcessUtils.RunOnBackgroundThread(ThreadFunc);
			}
			finally
			{
				running = false;
				if (dialog)
					dialog.Hide();
			}

			options.cb?.Invoke(outputFile);
		}

		private static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "\\\"");
		}

		private static void ThreadFunc()
		{
			// An existing converted file ends the run early, with outputFile already set to its
			// path by WebPConverter.
			if (WebPConverter.ConvertedImageAlreadyExists(inputFile, outputDir, out outputFile))
				return;
			var command = Startup.GetPathToNativeTool("ffmpeg");
			if (!File.Exists(command))
			{
				outputFile = null;
				throw new System.Exception("command does not exist: " + command);
			}

			string arguments;

			// -lossless 0 with -q:v 30 gives lossy frames, -loop 0 makes the animation repeat
			// without end, and -an drops audio.
			arguments = "-i \"" + EscapeQuotes(inputFile) + "\" -y -nostdin -vcodec libwebp -lossless 0" +
						" -compression_level 6 -preset default -q:v 30 -loop 0 -an -vsync 0 \"" + EscapeQuotes(outputFile) + "\"";

			int exitCode = ProcessUtils.Run(command, arguments, null);

			// A nonzero exit deletes partial output, leaves outputFile null and reports the exit
			// code to Analytics.
			if (exitCode != 0)
			{
				Debug.Log("exitCode: " + exitCode);
				Debug.LogError("error, deleting output file");
				if (File.Exists(outputFile))
					File.Delete(outputFile);
				outputFile = null;
				Analytics.ErrorHappened("Error in Mp4Converter, exitCode: " + exitCode);
			}
		}

		public class Options
		{
			public string outputDir;
			public System.Action<string> cb;
		}
	}
}
