// Stand-in for the Unity engine: Time. Game time steps by the real time between frames, by exactly
// 1/captureFramerate when that is set, or by 1/targetFrameRate when the host does not run in real time.
using System;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
	public class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double lastFrameReal;
		static double startReal;

		public static int frameCount { get; private set; }
		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static float maximumDeltaTime { get; set; } = 1f / 3f;
		public static int captureFramerate { get; set; }

		public static float realtimeSinceStartup
		{
			get { return (float)(clock.Elapsed.TotalSeconds - startReal); }
		}

		static int FrameRate
		{
			// With no targetFrameRate set, frames are paced at 60 per second, or stepped at 1/60 s
			// when not running in real time, where Unity's default of -1 leaves the rate uncapped.
			get { return Application.targetFrameRate > 0 ? Application.targetFrameRate : 60; }
		}

		internal static void BeginFrame(bool realTime)
		{
			double now = clock.Elapsed.TotalSeconds;
			if (realTime && frameCount > 0)
			{
				double wait = lastFrameReal + 1.0 / FrameRate - now;
				if (wait > 0)
				{
					Thread.Sleep(TimeSpan.FromSeconds(wait));
					now = clock.Elapsed.TotalSeconds;
				}
			}
			float step;
			if (frameCount == 0)
				step = 0f;
			else if (captureFramerate > 0)
				step = 1f / captureFramerate;
			else if (!realTime)
				step = 1f / FrameRate;
			else
				step = Math.Min((float)(now - lastFrameReal), maximumDeltaTime);
			lastFrameReal = now;
			frameCount++;
			unscaledDeltaTime = step;
			unscaledTime += step;
			deltaTime = step * timeScale;
			time += deltaTime;
		}

		internal static void Reset()
		{
			frameCount = 0;
			time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
			timeScale = 1f;
			captureFramerate = 0;
			startReal = clock.Elapsed.TotalSeconds;
			lastFrameReal = startReal;
		}
	}
}
