// Stand-in for the Unity engine: Random, over a System.Random that InitState seeds.
using System;

namespace UnityEngine
{
	public sealed class Random
	{
		static System.Random generator = new System.Random();

		public static void InitState(int seed)
		{
			generator = new System.Random(seed);
		}

		static float Next01()
		{
			// Both ends included, as Unity's value.
			return (float)(generator.Next(0, 16777217) / 16777216.0);
		}

		public static float value { get { return Next01(); } }

		public static float Range(float minInclusive, float maxInclusive)
		{
			return minInclusive + (maxInclusive - minInclusive) * Next01();
		}

		public static int Range(int minInclusive, int maxExclusive)
		{
			if (minInclusive < maxExclusive)
				return (int)(minInclusive + (long)(generator.NextDouble() * ((long)maxExclusive - minInclusive)));
			if (minInclusive > maxExclusive)
				return (int)(minInclusive - (long)(generator.NextDouble() * ((long)minInclusive - maxExclusive)));
			return minInclusive;
		}

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do
				{
					v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
				}
				while (v.sqrMagnitude > 1f);
				return v;
			}
		}

		public static Vector2 insideUnitCircle
		{
			get
			{
				Vector2 v;
				do
				{
					v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
				}
				while (v.sqrMagnitude > 1f);
				return v;
			}
		}

		public static Vector3 onUnitSphere
		{
			get
			{
				Vector3 v;
				float sqr;
				do
				{
					v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
					sqr = v.sqrMagnitude;
				}
				while (sqr > 1f || sqr < 1e-6f);
				return v / Mathf.Sqrt(sqr);
			}
		}

		public static Quaternion rotation { get { return rotationUniform; } }

		public static Quaternion rotationUniform
		{
			get
			{
				float u1 = Next01();
				float u2 = Next01() * 2f * Mathf.PI;
				float u3 = Next01() * 2f * Mathf.PI;
				float s1 = Mathf.Sqrt(1f - u1);
				float s2 = Mathf.Sqrt(u1);
				return new Quaternion(s1 * Mathf.Sin(u2), s1 * Mathf.Cos(u2), s2 * Mathf.Sin(u3), s2 * Mathf.Cos(u3));
			}
		}
	}
}
