/*
 * Converts a GIF file to WebP with the native gif2webp tool on a background thread. Convert waits
 * for this instance's previous conversion and validates the options. It then shows a progress
 * dialog, runs ThreadFunc through ProcessUtils.RunOnBackgroundThread and hands the output path, or
 * null on failure, to options.cb.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Diorama
{
	[ExecuteInEditMode]
	public class GIF2WebPRunner : MonoBehaviour
	{
		private bool running;
		private static string _inputFile;
		private static string _command;
		private static string outputDir;
		private static int quality;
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

			_command = Startup.GetPathToNativeTool("gif2webp");
			if (!File.Exists(_command))
				throw new System.Exception("command does not exist: " + _command);

			quality = options.quality;

			_inputFile = inputFile;

			outputDir = options.outputDir;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			var dialog = UIState.GetConfirmDialog();
			if (dialog)
				dialog.Show("Processing your GIF...", null, null);

			running = true;

			try
			{
				yield return ProcessUtils.RunOnBackgroundThread(ThreadFunc);
			}
			finally
			{
				// Clearing running here lets the next waiting Convert proceed, and the dialog is
				// hidden on the same path.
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
			// When WebPConverter reports an existing converted file, outputFile already holds its
			// path and gif2webp is not run.
			if (WebPConverter.ConvertedImageAlreadyExists(_inputFile, outputDir, out outputFile)) {
				return;
			}

			string arguments;

			// -q takes options.quality, 50 by default, and both paths are quoted with their quotes
			// escaped. A nonzero exit removes any partial output and leaves outputFile null.
			arguments = string.Format("-mixed -q {0} -m 6 -min_size -mt \"{1}\" -o \"{2}\"",
							quality, EscapeQuotes(_inputFile), EscapeQuotes(outputFile));

			int exitCode = ProcessUtils.Run(_command, arguments, null);

			if (exitCode != 0)
			{
				Debug.Log("exitCode: " + exitCode);
				if (File.Exists(outputFile))
					File.Delete(outputFile);
				outputFile = null;
			}
		}

		public class Options
		{
			public string outputDir;
			public System.Action<string> cb;
			public int quality = 50;
		}
	}
}
