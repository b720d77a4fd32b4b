// Stand-in for the Unity engine: Material and MaterialPropertyBlock (named values), Shader (property ids, globals), Graphics, Gizmos.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>The values a material or property block holds, by property id.</summary>
	internal sealed class PropertyValues
	{
		internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

		internal PropertyValues Copy()
		{
			var c = new PropertyValues();
			foreach (var p in values)
				c.values[p.Key] = p.Value;
			return c;
		}

		internal T Get<T>(int id, T fallback)
		{
			return values.TryGetValue(id, out var v) && v is T t ? t : fallback;
		}
	}

	public class Material : Object
	{
		internal PropertyValues props = new PropertyValues();
		internal HashSet<string> keywords = new HashSet<string>();
		Shader m_Shader;

		public Material(Shader shader)
		{
			m_Shader = shader;
			name = "";
		}

		public Material(Material source)
		{
			m_Shader = source.m_Shader;
			name = source.name;
			props = source.props.Copy();
			keywords = new HashSet<string>(source.keywords);
			renderQueue = source.renderQueue;
		}

		internal override Object InstantiateCopy()
		{
			var copy = new Material(this);
			copy.name = name;
			return copy;
		}

		public int renderQueue { get; set; } = -1;

		/// <summary>A material has the properties of its shader (when the shader declares them) and any value set on it.</summary>
		public bool HasProperty(string name)
		{
			return HasProperty(Shader.PropertyToID(name));
		}

		public bool HasProperty(int nameID)
		{
			return props.values.ContainsKey(nameID) || (m_Shader != null && m_Shader.properties.Contains(nameID));
		}

		public void EnableKeyword(string keyword)
		{
			keywords.Add(keyword);
		}

		public void DisableKeyword(string keyword)
		{
			keywords.Remove(keyword);
		}

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public void SetFloat(int nameID, float value) { props.values[nameID] = value; }
		public void SetTexture(string name, Texture value) { props.values[Shader.PropertyToID(name)] = new TextureRef(value); }
		public void SetTexture(int nameID, Texture value) { props.values[nameID] = new TextureRef(value); }
		public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
		public Texture GetTexture(int nameID) { return props.Get<TextureRef>(nameID, null)?.texture; }
	}

	/// <summary>A texture held as a property value (kept apart from Object so a copy of the values does not copy the texture).</summary>
	internal sealed class TextureRef
	{
		internal readonly Texture texture;

		internal TextureRef(Texture texture)
		{
			this.texture = texture;
		}
	}

	public sealed class MaterialPropertyBlock
	{
		internal PropertyValues props = new PropertyValues();

		public void Clear() { props.values.Clear(); }
		public void SetFloat(string name, float value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetFloat(int nameID, float value) { props.values[nameID] = value; }
		public void SetInt(string name, int value) { props.values[Shader.PropertyToID(name)] = (float)value; }
		public void SetColor(string name, Color value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetVector(string name, Vector4 value) { props.values[Shader.PropertyToID(name)] = value; }
		public Vector4 GetVector(string name) { return props.Get(Shader.PropertyToID(name), default(Vector4)); }
		public void SetTexture(string name, Texture value) { props.values[Shader.PropertyToID(name)] = new TextureRef(value); }
		public Texture GetTexture(string name) { return props.Get<TextureRef>(Shader.PropertyToID(name), null)?.texture; }
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		internal static readonly PropertyValues globals = new PropertyValues();
		/// <summary>The properties the shader declares (by id); a material of this shader has them.</summary>
		internal readonly HashSet<int> properties = new HashSet<int>();

		static Shader()
		{
			Host.Resetting += () => globals.values.Clear();
		}

		/// <summary>A shader of this name; the stand-in knows every name and declares the usual _MainTex and _Color.</summary>
		public static Shader Find(string name)
		{
			if (!shaders.TryGetValue(name, out var s))
			{
				shaders[name] = s = new Shader { name = name };
				s.properties.Add(PropertyToID("_MainTex"));
				s.properties.Add(PropertyToID("_Color"));
			}
			return s;
		}

		public static int PropertyToID(string name)
		{
			lock (ids)
			{
				if (!ids.TryGetValue(name, out var id))
					ids[name] = id = ids.Count + 1;
				return id;
			}
		}

		public static void SetGlobalFloat(int nameID, float value) { globals.values[nameID] = value; }
	}

	/// <summary>Nothing is drawn: draw calls are accepted and dropped; Blit copies pixels.</summary>
	public class Graphics
	{
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true)
		{
		}
	}

	/// <summary>Nothing is drawn.</summary>
	public class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}
}
