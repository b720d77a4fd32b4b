// Stand-in for the Unity engine: Vector2Int, with Unity's formulas.
using System;
using System.Globalization;

namespace UnityEngine
{
	[Serializable]
	public struct Vector2Int : IEquatable<Vector2Int>, IFormattable
	{
		int m_X;
		int m_Y;

		public int x { get { return m_X; } set { m_X = value; } }
		public int y { get { return m_Y; } set { m_Y = value; } }

		public Vector2Int(int x, int y)
		{
			m_X = x;
			m_Y = y;
		}

		public static bool operator ==(Vector2Int lhs, Vector2Int rhs) { return lhs.x == rhs.x && lhs.y == rhs.y; }
		public static bool operator !=(Vector2Int lhs, Vector2Int rhs) { return !(lhs == rhs); }

		public override bool Equals(object other) { return other is Vector2Int v && Equals(v); }
		public bool Equals(Vector2Int other) { return x == other.x && y == other.y; }
		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }

		public override string ToString() { return ToString(null, null); }

		public string ToString(string format, IFormatProvider formatProvider)
		{
			if (formatProvider == null)
				formatProvider = CultureInfo.InvariantCulture.NumberFormat;
			return string.Format("({0}, {1})", x.ToString(format, formatProvider), y.ToString(format, formatProvider));
		}
	}
}
