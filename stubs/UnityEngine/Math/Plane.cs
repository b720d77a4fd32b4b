// Stand-in for the Unity engine: Plane, a normal and a distance from the origin, with Unity's formulas.
using System;
using System.Globalization;

namespace UnityEngine
{
	[Serializable]
	public struct Plane : IFormattable
	{
		/// <summary>
		/// Unity exposes these through normal and distance properties; this stub offers no way to
		/// read them.
		/// </summary>
		Vector3 m_Normal;
		float m_Distance;

		public Plane(Vector3 inNormal, Vector3 inPoint)
		{
			m_Normal = Vector3.Normalize(inNormal);
			m_Distance = -Vector3.Dot(m_Normal, inPoint);
		}

		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, m_Normal);
			float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
			if (Mathf.Approximately(vdot, 0.0f))
			{
				enter = 0.0F;
				return false;
			}
			enter = ndot / vdot;
			return enter > 0.0F;
		}

		public override string ToString() { return ToString(null, null); }

		public string ToString(string format, IFormatProvider formatProvider)
		{
			if (string.IsNullOrEmpty(format))
				format = "F2";
			if (formatProvider == null)
				formatProvider = CultureInfo.InvariantCulture.NumberFormat;
			return string.Format("(normal:{0}, distance:{1})", m_Normal.ToString(format, formatProvider), m_Distance.ToString(format, formatProvider));
		}
	}
}
