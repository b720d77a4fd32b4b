// Stand-in for the Unity engine: Renderer, MeshRenderer, SpriteRenderer: materials, property blocks, world bounds; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1,
		TwoSided = 2,
		ShadowsOnly = 3
	}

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

		public bool isVisible
		{
			get { return m_Enabled && gameObject.activeInHierarchy; }
		}

		public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
		public bool receiveShadows { get; set; } = true;
		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";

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

		public Material[] sharedMaterials
		{
			get { return (Material[])m_Materials.Clone(); }
			set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
		}

		/// <summary>The renderer's own copy of its first material, made on first access, as Unity does.</summary>
		public Material material
		{
			get
			{
				if (m_Materials.Length == 0 || m_Materials[0] == null)
					return null;
				return m_Materials[0] = Own(m_Materials[0]);
			}
			set { sharedMaterial = value; }
		}

		public Material[] materials
		{
			get
			{
				for (int i = 0; i < m_Materials.Length; i++)
					if (m_Materials[i] != null)
						m_Materials[i] = Own(m_Materials[i]);
				return (Material[])m_Materials.Clone();
			}
			set { sharedMaterials = value; }
		}

		Material Own(Material m)
		{
			if (ReferenceEquals(m.owner, this))
				return m;
			var copy = new Material(m) { name = m.name + " (Instance)" };
			copy.owner = this;
			return copy;
		}

		public void GetPropertyBlock(MaterialPropertyBlock properties)
		{
			properties.props = block?.Copy() ?? new PropertyValues();
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			block = properties == null ? null : properties.props.Copy();
		}

		public bool HasPropertyBlock()
		{
			return block != null && block.values.Count > 0;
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

		public Bounds localBounds
		{
			get { return LocalBounds() ?? default; }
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
		public Color color { get; set; } = Color.white;
		public bool flipX { get; set; }
		public bool flipY { get; set; }

		internal override Bounds? LocalBounds()
		{
			return sprite != null ? sprite.bounds : (Bounds?)null;
		}
	}
}
