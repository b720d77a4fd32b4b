// Stand-in for the Unity engine: Quaternion, with Unity's formulas (left-handed, Euler order Z, X, Y).
using System;
using System.Globalization;

namespace UnityEngine
{
	[Serializable]
	public struct Quaternion : IEquatable<Quaternion>, IFormattable
	{
		public const float kEpsilon = 0.000001F;

		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion identity { get { return new Quaternion(0F, 0F, 0F, 1F); } }

		public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
		{
			return new Quaternion(
				lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
				lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
				lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
				lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
		}

		public static Vector3 operator *(Quaternion rotation, Vector3 point)
		{
			float x = rotation.x * 2F;
			float y = rotation.y * 2F;
			float z = rotation.z * 2F;
			float xx = rotation.x * x;
			float yy = rotation.y * y;
			float zz = rotation.z * z;
			float xy = rotation.x * y;
			float xz = rotation.x * z;
			float yz = rotation.y * z;
			float wx = rotation.w * x;
			float wy = rotation.w * y;
			float wz = rotation.w * z;
			Vector3 res;
			res.x = (1F - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z;
			res.y = (xy + wz) * point.x + (1F - (xx + zz)) * point.y + (yz - wx) * point.z;
			res.z = (xz - wy) * point.x + (yz + wx) * point.y + (1F - (xx + yy)) * point.z;
			return res;
		}

		static bool IsEqualUsingDot(float dot) { return dot > 1.0f - kEpsilon; }

		public static bool operator ==(Quaternion lhs, Quaternion rhs) { return IsEqualUsingDot(Dot(lhs, rhs)); }
		public static bool operator !=(Quaternion lhs, Quaternion rhs) { return !(lhs == rhs); }

		public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

		public static Quaternion Inverse(Quaternion rotation)
		{
			return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
		}

		public static Quaternion Normalize(Quaternion q)
		{
			float mag = Mathf.Sqrt(Dot(q, q));
			if (mag < Mathf.Epsilon)
				return identity;
			return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
		}

		public static Quaternion AngleAxis(float angle, Vector3 axis)
		{
			float mag = axis.magnitude;
			if (mag < Vector3.kEpsilon)
				return identity;
			axis /= mag;
			float half = angle * Mathf.Deg2Rad * 0.5F;
			float s = Mathf.Sin(half);
			return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
		}

		public static Quaternion Euler(float x, float y, float z)
		{
			float hx = x * Mathf.Deg2Rad * 0.5F;
			float hy = y * Mathf.Deg2Rad * 0.5F;
			float hz = z * Mathf.Deg2Rad * 0.5F;
			Quaternion qx = new Quaternion(Mathf.Sin(hx), 0F, 0F, Mathf.Cos(hx));
			Quaternion qy = new Quaternion(0F, Mathf.Sin(hy), 0F, Mathf.Cos(hy));
			Quaternion qz = new Quaternion(0F, 0F, Mathf.Sin(hz), Mathf.Cos(hz));
			return qy * qx * qz;
		}

		public static Quaternion Euler(Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

		public Vector3 eulerAngles
		{
			get { return MakePositive(ToEulerRad(this) * Mathf.Rad2Deg); }
			set { this = Euler(value); }
		}

		// Angles of the rotation matrix Ry * Rx * Rz, in radians.
		static Vector3 ToEulerRad(Quaternion q)
		{
			double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
			double n = qx * qx + qy * qy + qz * qz + qw * qw;
			double s = n > 0 ? 2.0 / n : 0;
			double m00 = 1 - s * (qy * qy + qz * qz);
			double m02 = s * (qx * qz + qw * qy);
			double m10 = s * (qx * qy + qw * qz);
			double m11 = 1 - s * (qx * qx + qz * qz);
			double m12 = s * (qy * qz - qw * qx);
			double m20 = s * (qx * qz - qw * qy);
			double m22 = 1 - s * (qx * qx + qy * qy);
			double sinX = -m12;
			if (sinX > 1)
				sinX = 1;
			else if (sinX < -1)
				sinX = -1;
			double ex, ey, ez;
			if (Math.Abs(sinX) < 0.999999)
			{
				ex = Math.Asin(sinX);
				ey = Math.Atan2(m02, m22);
				ez = Math.Atan2(m10, m11);
			}
			else
			{
				ex = sinX > 0 ? Math.PI / 2 : -Math.PI / 2;
				ey = Math.Atan2(-m20, m00);
				ez = 0;
			}
			return new Vector3((float)ex, (float)ey, (float)ez);
		}

		static Vector3 MakePositive(Vector3 euler)
		{
			float negativeFlip = -0.0001f * Mathf.Rad2Deg;
			float positiveFlip = 360.0f + negativeFlip;
			for (int i = 0; i < 3; i++)
			{
				if (euler[i] < negativeFlip)
					euler[i] += 360.0f;
				else if (euler[i] > positiveFlip)
					euler[i] -= 360.0f;
				euler[i] += 0f;
			}
			return euler;
		}

		public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
		{
			Vector3 from = fromDirection.normalized;
			Vector3 to = toDirection.normalized;
			if (from == Vector3.zero || to == Vector3.zero)
				return identity;
			float dot = Mathf.Clamp(Vector3.Dot(from, to), -1F, 1F);
			if (dot > 1F - kEpsilon)
				return identity;
			if (dot < -1F + kEpsilon)
			{
				Vector3 axis = Vector3.Cross(Vector3.right, from);
				if (axis.sqrMagnitude < 1e-6F)
					axis = Vector3.Cross(Vector3.up, from);
				return AngleAxis(180F, axis);
			}
			return AngleAxis(Mathf.Acos(dot) * Mathf.Rad2Deg, Vector3.Cross(from, to));
		}

		public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

		public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
		{
			Vector3 z = forward.normalized;
			// A zero forward returns identity silently here, whereas Unity also logs a "Look
			// rotation viewing vector is zero" message.
			if (z == Vector3.zero)
				return identity;
			Vector3 x = Vector3.Cross(upwards, z);
			if (x.sqrMagnitude < 1e-10F)
				return FromToRotation(Vector3.forward, z);
			x = x.normalized;
			Vector3 y = Vector3.Cross(z, x);
			return FromAxes(x, y, z);
		}

		// The rotation whose matrix has the columns x, y and z (orthonormal).
		internal static Quaternion FromAxes(Vector3 x, Vector3 y, Vector3 z)
		{
			float m00 = x.x, m10 = x.y, m20 = x.z;
			float m01 = y.x, m11 = y.y, m21 = y.z;
			float m02 = z.x, m12 = z.y, m22 = z.z;
			float trace = m00 + m11 + m22;
			Quaternion q;
			if (trace > 0F)
			{
				float s = Mathf.Sqrt(trace + 1F) * 2F;
				q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25F * s);
			}
			else if (m00 > m11 && m00 > m22)
			{
				float s = Mathf.Sqrt(1F + m00 - m11 - m22) * 2F;
				q = new Quaternion(0.25F * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			else if (m11 > m22)
			{
				float s = Mathf.Sqrt(1F + m11 - m00 - m22) * 2F;
				q = new Quaternion((m01 + m10) / s, 0.25F * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			else
			{
				float s = Mathf.Sqrt(1F + m22 - m00 - m11) * 2F;
				q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25F * s, (m10 - m01) / s);
			}
			return Normalize(q);
		}

		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
		public override bool Equals(object other) { return other is Quaternion q && Equals(q); }
		/// <summary>
		/// Components are compared with ==, so a quaternion holding NaN is not Equal to itself
		/// here. Unity compares them with float.Equals, under which NaN equals NaN.
		/// </summary>
		public bool Equals(Quaternion other) { return x == other.x && y == other.y && z == other.z && w == other.w; }

		public override string ToString() { return ToString(null, null); }

		public string ToString(string format, IFormatProvider formatProvider)
		{
			if (string.IsNullOrEmpty(format))
				format = "F5";
			if (formatProvider == null)
				formatProvider = CultureInfo.InvariantCulture.NumberFormat;
			return string.Format("({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider));
		}
	}
}
