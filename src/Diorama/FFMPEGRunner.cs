/*
 * Encodes images matched by an input pattern into a video with the native ffmpeg tool. Convert
 * validates its input, copies the options into static fields and starts a background thread. It
 * then yields every frame until that thread ends and passes the output path, or null after a
 * failure, to options.cb. ThreadFunc builds the command line, runs ffmpeg and turns its frame=
 * progress lines into frame callbacks.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Diorama
{
	[ExecuteInEditMode]
	public class FFMPEGRunner : MonoBehaviour
	{
		private Thread thread;
		/// <summary>
		/// These statics are how Convert hands settings to the parameterless ThreadFunc, and they
		/// are shared by every instance.
		/// </summary>
		private static string inputFileGlob;
		private static string command;
		private static string arguments;
		private static string outputDir;
		private static string additionalArgs;
		private static int quality;
		private static int framerate;
		private static string qualityPreset;
		private static bool useFastStart;
		private static bool useBaselinePreset;
		private static string bitrate;
		private static string video_codec;
		private static string outputFile;
		private static System.Action<int> frameCallback;
		private static bool cancelled;

		public IEnumerator Convert(string inputFileGlob, Options options)
		{
			if (thread != null)
				throw new System.Exception("already a background thread running.");

			if (options == null || string.IsNullOrEmpty(options.outputDir))
				throw new System.Exception("options must have outputDir");

			command = Startup.GetPathToNativeTool("ffmpeg");
			if (!File.Exists(command))
				throw new System.Exception("command does not exist: " + command);

			FFMPEGRunner.inputFileGlob = inputFileGlob;
			framerate = options.framerate;
			qualityPreset = options.qualityPreset;
			useFastStart = options.useFastStart;
			useBaselinePreset = options.useBaselinePreset;
			bitrate = options.bitrate;
			video_codec = options.videoCodec;
			additionalArgs = options.additionalArgs;
			frameCallback = options.onFrameEncoded;

			outputDir = options.outputDir;
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			outputFile = Path.Combine(outputDir, options.outputFilename);

			thread = new Thread(ThreadFunc);
			thread.IsBackground = true;
			thread.Start();

			// Join with a zero timeout only checks whether the thread has ended, so the coroutine
			// yields instead of blocking the main thread.
			while (!thread.Join(System.TimeSpan.Zero))
				yield return null;

			thread = null;

			options.cb?.Invoke(outputFile);
		}

		public void Cancel()
		{
			cancelled = true;
		}

		static string pattern = @"frame=\s*(\d+)";
		static Regex rg = new Regex(pattern);

		/// <summary>
		/// Backslash-escapes double quotes so a value stays inside its quoted argument, e.g. a"b
		/// becomes a\"b; null passes through.
		/// </summary>
		private static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "\\\"");
		}

		private static void ThreadFunc()
		{
			// With default Options this gives -r 15, -c:v libx264, and -b:v and -maxrate of 150M,
			// followed by -movflags +faststart, -preset medium and the quoted output path; -r
			// before -i sets the input frame rate.
			arguments = string.Format("-r {0} {1} -i \"{2}\" -y -nostdin -c:v {3} -b:v \"{4}\" -maxrate \"{5}\"  -an",
				framerate, additionalArgs, EscapeQuotes(inputFileGlob), video_codec, EscapeQuotes(bitrate), EscapeQuotes(bitrate));

			if (useFastStart)
				arguments += " -movflags +faststart";

			if (!string.IsNullOrEmpty(qualityPreset))
				arguments += " -preset " + qualityPreset;

			if (useBaselinePreset)
				arguments += " -profile baseline";

			arguments += " \"" + EscapeQuotes(outputFile) + "\"";

			cancelled = false;

			System.Func<string, ProcessUtils.Operation> onOutputLine = null;
			if (frameCallback != null)
			{
				// Returns Exit once Cancel has set cancelled; otherwise a line such as frame=  120
				// fps=30 is matched and 120 is passed to frameCallback.
				onOutputLine = (line) => {
					if (cancelled)
						return ProcessUtils.Operation.Exit;

					var m = rg.Match(line);
					if (m.Success)
					{
						int frame;
						if (int.TryParse(m.Groups[1].Value, out frame))
							frameCallback?.Invoke(frame);
					}
					return ProcessUtils.Operation.Continue;
				};
			}
				
			int exitCode = ProcessUtils.Run(command, arguments, onOutputLine);

			// A failed run deletes any partial output and nulls outputFile, so Convert reports
			// null. The analytics call is queued on mainThreadDispatcher, if one is set, instead
			// of being made from this worker thread.
			if (exitCode != 0)
			{
				Debug.Log("exitCode: " + exitCode);
				Debug.LogError("error, deleting output file");
				if (File.Exists(outputFile))
					File.Delete(outputFile);
				outputFile = null;
				mainThreadDispatcher?.Enqueue(
					()=> Analytics.ErrorHappened("Error in ffmpeg, exitCode: " + exitCode));
			}
		}

		internal static Dispatcher mainThreadDispatcher;

		public class Options
		{
			public int framerate = 15;
			public string outputDir;
			public string outputFilename = "thumbnail.mp4";
			public string qualityPreset = "medium";
			public string additionalArgs = "";
			public int constantRateFactor = 41;
			public string bitrate = "150M";
			public bool useFastStart = true;
			public string videoCodec = "libx264";
			public System.Action<string> cb;
			public System.Action<int> onFrameEncoded;
			public bool useBaselinePreset;
		}
	}
}
