// Stand-in for the LookingGlass HoloPlay plug-in: HoloplayRecorder, which while enabled pipes one rendered frame a frame to ffmpeg through FFmpegOut.
using System;
using System.IO;
using System.Runtime.InteropServices;
using FFmpegOut;
using UnityEngine;

namespace LookingGlass
{
	public sealed class HoloplayRecorder : MonoBehaviour
	{
		public string VideoFilenamePrefix = "Recording";
		public int width = 4096;
		public int height = 4096;
		public FFmpegPreset preset = FFmpegPreset.VP9Fastest;
		public string extraFfmpegOptions = "";

		FFmpegPipe pipe;
		RenderTexture frame;
		byte[] bytes;
		string recording;

		/// <summary>The file of the last finished recording.</summary>
		public string outputPath { get; private set; }

		void OnEnable()
		{
			var stem = VideoFilenamePrefix + DateTime.Now.ToString("_yyyyMMdd_HHmmss");
			recording = stem + preset.GetSuffix();
			for (int i = 2; File.Exists(recording); i++)
				recording = stem + "_" + i + preset.GetSuffix();
			int fps = Time.captureFramerate > 0 ? Time.captureFramerate : Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
			pipe = new FFmpegPipe(recording, width, height, fps, preset, extraFfmpegOptions);
			frame = new RenderTexture(width, height, 24);
			bytes = new byte[width * height * 4];
			Host.Render += WriteFrame;
		}

		void OnDisable()
		{
			Host.Render -= WriteFrame;
			if (pipe == null)
				return;
			pipe.Close();
			pipe = null;
			outputPath = recording;
		}

		/// <summary>Stops recording and deletes the partial file.</summary>
		public void Cancel()
		{
			Host.Render -= WriteFrame;
			if (pipe != null)
			{
				pipe.Close();
				pipe = null;
				if (File.Exists(recording))
					File.Delete(recording);
			}
			outputPath = null;
			enabled = false;
		}

		/// <summary>Renders the Holoplay's quilt at width x height and sends its RGBA bytes.</summary>
		void WriteFrame()
		{
			if (pipe == null)
				return;
			var holoplay = GetComponent<Holoplay>() ?? FindObjectOfType<Holoplay>();
			if (holoplay != null)
				holoplay.RenderInto(frame);
			MemoryMarshal.AsBytes(frame.pixels.AsSpan()).CopyTo(bytes);
			try
			{
				pipe.Write(bytes);
			}
			catch (IOException e)
			{
				Debug.LogError("ffmpeg stopped: " + e.Message);
				Cancel();
			}
		}
	}
}
