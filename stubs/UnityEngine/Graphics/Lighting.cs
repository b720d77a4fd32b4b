// Stand-in for the Unity engine: Light, RenderSettings, ReflectionProbe, Projector and QualitySettings, as state.
using System;
using System.Linq;

namespace UnityEngine
{
	public enum LightType
	{
		Spot = 0,
		Directional = 1,
		Point = 2,
		Area = 3
	}

	public enum FogMode
	{
		Linear = 1,
		Exponential = 2,
		ExponentialSquared = 3
	}

	public sealed class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public float spotAngle { get; set; } = 30f;
		public float innerSpotAngle { get; set; } = 21.80208f;

		internal override string DumpInfo()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} intensity={1:0.###} range={2:0.###}", type, intensity, range);
		}
	}

	public sealed class RenderSettings : Object
	{
		static RenderSettings()
		{
			Host.Resetting += Reset;
			Reset();
		}

		static void Reset()
		{
			skybox = null;
			fog = false;
			fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
			fogMode = FogMode.ExponentialSquared;
			fogDensity = 0.01f;
			fogStartDistance = 0f;
			fogEndDistance = 300f;
			ambientIntensity = 1f;
		}

		public static Material skybox { get; set; }
		public static bool fog { get; set; }
		public static Color fogColor { get; set; }
		public static FogMode fogMode { get; set; }
		public static float fogDensity { get; set; }
		public static float fogStartDistance { get; set; }
		public static float fogEndDistance { get; set; }
		public static float ambientIntensity { get; set; }
	}

	public sealed class ReflectionProbe : Behaviour
	{
		static int nextRender = 1;

		public Rendering.ReflectionProbeRefreshMode refreshMode { get; set; }

		/// <summary>Starts a render of the probe; returns its id (it finishes at once: nothing is drawn).</summary>
		public int RenderProbe(RenderTexture targetTexture = null)
		{
			return nextRender++;
		}
	}

	public sealed class Projector : Behaviour
	{
		public Material material { get; set; }
	}

	/// <summary>Quality levels named as Unity's defaults, plus "2D"; the setting UNITY_QUALITY (a level's name) picks the start level.</summary>
	public sealed class QualitySettings : Object
	{
		static readonly string[] levelNames = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra", "2D" };
		static int level = -1;

		static QualitySettings()
		{
			Host.Resetting += () => level = -1;
		}

		public static string[] names
		{
			get { return (string[])levelNames.Clone(); }
		}

		public static int GetQualityLevel()
		{
			if (level < 0)
			{
				var want = Environment.GetEnvironmentVariable("UNITY_QUALITY");
				int i = want == null ? -1 : Array.FindIndex(levelNames, n => string.Equals(n, want.Trim(), StringComparison.OrdinalIgnoreCase));
				// An unset or unmatched UNITY_QUALITY falls back to index 5, "Ultra", where Unity
				// starts at the level chosen in the project's settings.
				level = i >= 0 ? i : 5;
			}
			return level;
		}
	}
}
