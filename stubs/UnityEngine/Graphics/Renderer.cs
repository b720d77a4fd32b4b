// Stand-in for the Unity engine: Renderer, MeshRenderer, SpriteRenderer: materials, property blocks, world bounds; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine.Rendering
{
	/// <summary>
	/// Renderers hold an enabled flag, their materials and a private copy of one property block,
	/// and get world bounds by sending the eight corners of the local box (the MeshFilter's mesh,
	/// or a SpriteRenderer's sprite) through localToWorldMatrix.
	/// </summary>
	public enum ReflectionProbeRefreshMode
	{
		OnAwake = 0,
		EveryFrame = 1,
		ViaScripting = 2
	}
}

namespace UnityEngine
{
	public class Renderer : Component
	{
		bool m_Enabled = true;
		Material[] m_Materials = new Material[0];
		PropertyValues block;

		public bool enabled
		{
			get { return m_Enabled; }
			set { m_Enabled = value; }
		}

		public Material sharedMaterial
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set
			{
				if (m_Materials.Length == 0)
					m_Materials = new Material[1];
				m_Materials[0] = value;
			}
		}

		public void GetPropertyBlock(MaterialPropertyBlock properties)
		{
			properties.props = block?.Copy() ?? new PropertyValues();
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			block = properties == null ? null : properties.props.Copy();
		}

		/// <summary>The bounds of what it draws in local space; null when it draws nothing.</summary>
		internal virtual Bounds? LocalBounds()
		{
			var mesh = GetComponent<MeshFilter>()?.sharedMesh;
			return mesh != null ? mesh.bounds : (Bounds?)null;
		}

		/// <summary>The world-space box around what it draws: the local bounds' corners through the transform.</summary>
		public Bounds bounds
		{
			get
			{
				var local = LocalBounds();
				if (local == null)
					return new Bounds(transform.position, Vector3.zero);
				var m = transform.localToWorldMatrix;
				Vector3 c = local.Value.center, e = local.Value.extents;
				Bounds b = default;
				for (int i = 0; i < 8; i++)
				{
					var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
					if (i == 0)
						b = new Bounds(p, Vector3.zero);
					else
						b.Encapsulate(p);
				}
				return b;
			}
		}

		internal override string DumpInfo()
		{
			var tex = sharedMaterial?.mainTexture ?? block?.Get<TextureRef>(Shader.PropertyToID("_MainTex"), null)?.texture;
			return (m_Enabled ? "" : "off ") + (sharedMaterial != null ? "material " + sharedMaterial.name : "") + (tex != null ? " texture " + tex.Describe() : "");
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public sealed class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }

		internal override Bounds? LocalBounds()
		{
			return sprite != null ? sprite.bounds : (Bounds?)null;
		}
	}
}
