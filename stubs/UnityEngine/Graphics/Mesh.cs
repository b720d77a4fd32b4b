// Stand-in for the Unity engine: Mesh (vertices, uv, normals, triangles, bounds), MeshFilter, PrimitiveType.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum PrimitiveType
	{
		Sphere = 0,
		Capsule = 1,
		Cylinder = 2,
		Cube = 3,
		Plane = 4,
		Quad = 5
	}

	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		Vector3[] m_Normals = new Vector3[0];
		Vector4[] m_Tangents = new Vector4[0];
		Vector2[] m_UV = new Vector2[0];
		int[] m_Triangles = new int[0];

		public Bounds bounds { get; set; }

		public int vertexCount
		{
			get { return m_Vertices.Length; }
		}

		public Vector3[] vertices
		{
			get { return (Vector3[])m_Vertices.Clone(); }
			set
			{
				m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
				// Bounds are recomputed on every vertex assignment here, and setting triangles
				// leaves them as they are, whereas Unity recalculates the bounds when triangles
				// are assigned.
				RecalculateBounds();
			}
		}

		public Vector3[] normals
		{
			get { return (Vector3[])m_Normals.Clone(); }
			// An array of any length is stored, whereas Unity logs an error and rejects normals
			// whose count differs from the vertex count.
			set { m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])m_UV.Clone(); }
			// Any length is accepted, whereas Unity logs an error and rejects a uv array whose
			// length differs from the vertex count.
			set { m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
		}

		/// <summary>Setting triangles checks the indices against the vertices, as Unity does.</summary>
		public int[] triangles
		{
			get { return (int[])m_Triangles.Clone(); }
			set
			{
				var t = value ?? new int[0];
				if (t.Length % 3 != 0)
				{
					Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
					return;
				}
				if (t.Any(i => i < 0 || i >= m_Vertices.Length))
				{
					Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
					return;
				}
				m_Triangles = (int[])t.Clone();
			}
		}

		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0)
			{
				bounds = default;
				return;
			}
			var b = new Bounds(m_Vertices[0], Vector3.zero);
			foreach (var v in m_Vertices)
				b.Encapsulate(v);
			bounds = b;
		}

		/// <summary>Each vertex normal is the normalised sum of the normals of the triangles that use it.</summary>
		public void RecalculateNormals()
		{
			var n = new Vector3[m_Vertices.Length];
			for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
			{
				int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
				var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
				n[a] += face;
				n[b] += face;
				n[c] += face;
			}
			for (int i = 0; i < n.Length; i++)
				n[i] = n[i].normalized;
			m_Normals = n;
		}

		/// <summary>Tangents along the direction in which u grows, w = 1 (right-handed with the normal).</summary>
		public void RecalculateTangents()
		{
			var t = new Vector3[m_Vertices.Length];
			if (m_UV.Length == m_Vertices.Length)
				for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
				{
					int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
					Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
					Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
					float det = d1.x * d2.y - d2.x * d1.y;
					if (Mathf.Abs(det) < 1e-12f)
						continue;
					var dir = (e1 * d2.y - e2 * d1.y) / det;
					t[a] += dir;
					t[b] += dir;
					t[c] += dir;
				}
			m_Tangents = new Vector4[t.Length];
			for (int i = 0; i < t.Length; i++)
			{
				var v = t[i];
				if (i < m_Normals.Length)
					v = (v - m_Normals[i] * Vector3.Dot(m_Normals[i], v));
				v = v.normalized;
				m_Tangents[i] = new Vector4(v.x, v.y, v.z, 1f);
			}
		}

		/// <summary>A unit quad in the XY plane facing -Z, centred on the origin, as Unity's built-in Quad.</summary>
		internal static Mesh Quad()
		{
			var m = new Mesh { name = "Quad" };
			m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
			m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
			m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
			m.triangles = new[] { 0, 3, 1, 3, 0, 2 };
			return m;
		}
	}

	public sealed class MeshFilter : Component
	{
		Mesh m_Mesh;
		bool ownsMesh;

		public Mesh sharedMesh
		{
			get { return m_Mesh; }
			set
			{
				m_Mesh = value;
				ownsMesh = false;
			}
		}

		/// <summary>The filter's own copy of its mesh, made on first access, as Unity does.</summary>
		public Mesh mesh
		{
			get
			{
				if (m_Mesh == null)
				{
					m_Mesh = new Mesh();
					ownsMesh = true;
				}
				else if (!ownsMesh)
				{
					var copy = Instantiate(m_Mesh);
					copy.name = m_Mesh.name + " Instance";
					m_Mesh = copy;
					ownsMesh = true;
				}
				return m_Mesh;
			}
			set
			{
				m_Mesh = value;
				ownsMesh = true;
			}
		}

		internal override string DumpInfo()
		{
			return m_Mesh == null ? null : "mesh " + m_Mesh.name + " " + m_Mesh.vertexCount + " vertices";
		}
	}
}
