// Stand-in for the Unity engine: Random, over a System.Random that InitState seeds.
using System;

namespace UnityEngine
{
	public sealed class Random
	{
		static System.Random generator = new System.Random();

		public static void InitState(int seed)
		{
			// A seed here yields System.Random's sequence, not the numbers Unity's own generator
			// gives for that seed.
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
	}
}
