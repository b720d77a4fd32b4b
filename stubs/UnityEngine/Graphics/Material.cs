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
		/// <summary>The renderer whose own copy this is (Renderer.material), if any.</summary>
		internal Renderer owner;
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

		public Shader shader
		{
			get { return m_Shader; }
			set { m_Shader = value; }
		}

		public int renderQueue { get; set; } = -1;

		public string[] shaderKeywords
		{
			get { return new List<string>(keywords).ToArray(); }
			set { keywords = new HashSet<string>(value ?? new string[0]); }
		}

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

		public bool IsKeywordEnabled(string keyword)
		{
			return keywords.Contains(keyword);
		}

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Vector2 mainTextureScale
		{
			get { return GetTextureScale("_MainTex"); }
			set { SetTextureScale("_MainTex", value); }
		}

		public Vector2 mainTextureOffset
		{
			get { return GetTextureOffset("_MainTex"); }
			set { SetTextureOffset("_MainTex", value); }
		}

		public void SetFloat(string name, float value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetFloat(int nameID, float value) { props.values[nameID] = value; }
		public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
		public float GetFloat(int nameID) { return props.values.TryGetValue(nameID, out var v) && v is int i ? i : props.Get(nameID, 0f); }
		public void SetInt(string name, int value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetInt(int nameID, int value) { props.values[nameID] = value; }
		public int GetInt(string name) { return GetInt(Shader.PropertyToID(name)); }
		public int GetInt(int nameID) { return props.values.TryGetValue(nameID, out var v) && v is float f ? (int)f : props.Get(nameID, 0); }
		public void SetColor(string name, Color value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetColor(int nameID, Color value) { props.values[nameID] = value; }
		public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
		public Color GetColor(int nameID) { return props.values.TryGetValue(nameID, out var v) && v is Vector4 w ? (Color)w : props.Get(nameID, default(Color)); }
		public void SetVector(string name, Vector4 value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetVector(int nameID, Vector4 value) { props.values[nameID] = value; }
		public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
		public Vector4 GetVector(int nameID) { return props.values.TryGetValue(nameID, out var v) && v is Color c ? (Vector4)c : props.Get(nameID, default(Vector4)); }
		public void SetTexture(string name, Texture value) { props.values[Shader.PropertyToID(name)] = new TextureRef(value); }
		public void SetTexture(int nameID, Texture value) { props.values[nameID] = new TextureRef(value); }
		public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
		public Texture GetTexture(int nameID) { return props.Get<TextureRef>(nameID, null)?.texture; }

		/// <summary>Scale and offset are kept as Unity keeps them, in the texture's _ST vector (scale xy, offset zw).</summary>
		Vector4 ST(string name)
		{
			return props.Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f));
		}

		public void SetTextureScale(string name, Vector2 value)
		{
			var st = ST(name);
			SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
		}

		public void SetTextureOffset(string name, Vector2 value)
		{
			var st = ST(name);
			SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
		}

		public Vector2 GetTextureScale(string name)
		{
			var st = ST(name);
			return new Vector2(st.x, st.y);
		}

		public Vector2 GetTextureOffset(string name)
		{
			var st = ST(name);
			return new Vector2(st.z, st.w);
		}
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

		public bool isEmpty
		{
			get { return props.values.Count == 0; }
		}

		public void Clear() { props.values.Clear(); }
		public void SetFloat(string name, float value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetFloat(int nameID, float value) { props.values[nameID] = value; }
		public float GetFloat(string name) { return props.Get(Shader.PropertyToID(name), 0f); }
		public float GetFloat(int nameID) { return props.Get(nameID, 0f); }
		public void SetInt(string name, int value) { props.values[Shader.PropertyToID(name)] = (float)value; }
		public void SetInt(int nameID, int value) { props.values[nameID] = (float)value; }
		public int GetInt(string name) { return (int)props.Get(Shader.PropertyToID(name), 0f); }
		public void SetColor(string name, Color value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetColor(int nameID, Color value) { props.values[nameID] = value; }
		public Color GetColor(string name) { return props.Get(Shader.PropertyToID(name), default(Color)); }
		public void SetVector(string name, Vector4 value) { props.values[Shader.PropertyToID(name)] = value; }
		public void SetVector(int nameID, Vector4 value) { props.values[nameID] = value; }
		public Vector4 GetVector(string name) { return props.Get(Shader.PropertyToID(name), default(Vector4)); }
		public void SetTexture(string name, Texture value) { props.values[Shader.PropertyToID(name)] = new TextureRef(value); }
		public void SetTexture(int nameID, Texture value) { props.values[nameID] = new TextureRef(value); }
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

		public static void SetGlobalFloat(string name, float value) { globals.values[PropertyToID(name)] = value; }
		public static void SetGlobalFloat(int nameID, float value) { globals.values[nameID] = value; }
		public static float GetGlobalFloat(string name) { return globals.Get(PropertyToID(name), 0f); }
		public static float GetGlobalFloat(int nameID) { return globals.Get(nameID, 0f); }
		public static void SetGlobalInt(string name, int value) { globals.values[PropertyToID(name)] = (float)value; }
		public static void SetGlobalColor(string name, Color value) { globals.values[PropertyToID(name)] = value; }
		public static Color GetGlobalColor(string name) { return globals.Get(PropertyToID(name), default(Color)); }
		public static void SetGlobalVector(string name, Vector4 value) { globals.values[PropertyToID(name)] = value; }
		public static void SetGlobalVector(int nameID, Vector4 value) { globals.values[nameID] = value; }
		public static Vector4 GetGlobalVector(string name) { return globals.Get(PropertyToID(name), default(Vector4)); }
		public static void SetGlobalTexture(string name, Texture value) { globals.values[PropertyToID(name)] = new TextureRef(value); }
		public static void SetGlobalTexture(int nameID, Texture value) { globals.values[nameID] = new TextureRef(value); }
		public static Texture GetGlobalTexture(string name) { return globals.Get<TextureRef>(PropertyToID(name), null)?.texture; }
	}

	/// <summary>Nothing is drawn: draw calls are accepted and dropped; Blit copies pixels.</summary>
	public class Graphics
	{
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true)
		{
		}

		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer)
		{
		}

		/// <summary>Copies source into dest, scaled to its size (nearest pixel); a null dest is the screen.</summary>
		public static void Blit(Texture source, RenderTexture dest)
		{
			if (dest == null)
				return;
			int sw = source.width, sh = source.height;
			Color32[] src = source is Texture2D t ? t.GetPixels32() : (source as RenderTexture)?.pixels;
			if (src == null || sw == 0 || sh == 0)
				return;
			for (int y = 0; y < dest.height; y++)
				for (int x = 0; x < dest.width; x++)
					dest.pixels[y * dest.width + x] = src[(y * sh / dest.height) * sw + x * sw / dest.width];
		}

		public static void Blit(Texture source, RenderTexture dest, Material mat)
		{
			Blit(source, dest);
		}
	}

	/// <summary>Nothing is drawn.</summary>
	public class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
		public static void DrawCube(Vector3 center, Vector3 size) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
		public static void DrawSphere(Vector3 center, float radius) { }
		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawRay(Vector3 from, Vector3 direction) { }
	}
}
