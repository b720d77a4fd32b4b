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

	/// <summary>Plays nothing; isPlaying holds from Play until the clip's length has passed (in unscaled time, at pitch), for good when looping.</summary>
	public sealed class AudioSource : Behaviour
	{
		bool playing;
		float startedAt;
		float oneShotEnd = -1f;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }

		float Elapsed
		{
			get { return (Time.unscaledTime - startedAt) * Mathf.Abs(pitch); }
		}

		public bool isPlaying
		{
			get
			{
				if (Time.unscaledTime < oneShotEnd)
					return true;
				if (!playing)
					return false;
				if (clip == null || (!loop && Elapsed >= clip.length))
					return playing = false;
				return true;
			}
		}

		public void Play()
		{
			playing = true;
			startedAt = Time.unscaledTime;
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
	}
}
