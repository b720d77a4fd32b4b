// Stand-in for the Unity engine: AudioClip, AudioSource and AudioLowPassFilter as state only (no sound device).
using System;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		public int samples { get; private set; }
		public int channels { get; private set; } = 1;
		public int frequency { get; private set; } = 44100;

		public float length
		{
			get { return frequency > 0 ? (float)samples / frequency : 0f; }
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
		}
	}

	/// <summary>Plays nothing; isPlaying holds from Play until the clip's length has passed (in unscaled time, at pitch), or until Stop when looping.</summary>
	public sealed class AudioSource : Behaviour
	{
		bool playing, paused;
		float startedAt, pausedAt;
		float oneShotEnd = -1f;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; } = true;

		float Elapsed
		{
			get { return ((paused ? pausedAt : Time.unscaledTime) - startedAt) * Mathf.Abs(pitch); }
		}

		public bool isPlaying
		{
			get
			{
				if (Time.unscaledTime < oneShotEnd)
					return true;
				if (!playing || paused)
					return false;
				if (clip == null || (!loop && Elapsed >= clip.length))
					return playing = false;
				return true;
			}
		}

		public float time
		{
			get
			{
				if (!playing || clip == null || clip.length <= 0f)
					return 0f;
				return loop ? Elapsed % clip.length : Mathf.Min(Elapsed, clip.length);
			}
			set
			{
				startedAt = (paused ? pausedAt : Time.unscaledTime) - value / Mathf.Max(Mathf.Abs(pitch), 1e-6f);
			}
		}

		public void Play()
		{
			playing = true;
			paused = false;
			startedAt = Time.unscaledTime;
		}

		public void Stop()
		{
			playing = false;
			paused = false;
			oneShotEnd = -1f;
		}

		public void Pause()
		{
			if (playing && !paused)
			{
				paused = true;
				pausedAt = Time.unscaledTime;
			}
		}

		public void UnPause()
		{
			if (paused)
			{
				paused = false;
				startedAt += Time.unscaledTime - pausedAt;
			}
		}

		/// <summary>Plays a clip over whatever plays; the source counts as playing while it lasts.</summary>
		public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
		{
			if (clip != null)
				oneShotEnd = Mathf.Max(oneShotEnd, Time.unscaledTime + clip.length / Mathf.Max(Mathf.Abs(pitch), 1e-6f));
		}

		internal override string DumpInfo()
		{
			return (clip != null ? "clip " + clip.name + " " : "") + (isPlaying ? "playing" : "stopped") + string.Format(System.Globalization.CultureInfo.InvariantCulture, " volume={0:0.###}", volume);
		}
	}

	public sealed class AudioLowPassFilter : Behaviour
	{
		public float cutoffFrequency { get; set; } = 5000f;
		public float lowpassResonanceQ { get; set; } = 1f;
	}
}
