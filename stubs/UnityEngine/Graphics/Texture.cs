// Stand-in for the Unity engine: Texture, Texture2D (RGBA pixels, bottom row first), RenderTexture, Cubemap, Sprite.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	/// <summary>
	/// Texture2D reads, writes, raw loads and ReadPixels all work on one Color32 array, which Apply
	/// with makeNoLongerReadable drops; render textures come from a static pool, cleared with the
	/// active texture and screen colour on a host reset.
	/// </summary>
	public enum TextureFormat
	{
		Alpha8 = 1,
		ARGB4444 = 2,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5,
		R8 = 63,
		BGRA32 = 14,
		DXT1 = 10,
		DXT5 = 12
	}

	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1,
		Mirror = 2,
		MirrorOnce = 3
	}

	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}

	public class Texture : Object
	{
		internal int m_Width, m_Height;

		public virtual int width
		{
			get { return m_Width; }
			set { throw new NotSupportedException("not implemented"); }
		}

		public virtual int height
		{
			get { return m_Height; }
			set { throw new NotSupportedException("not implemented"); }
		}

		public TextureWrapMode wrapMode { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public virtual int mipmapCount { get { return 1; } }

		/// <summary>How the dump shows a texture: its name and size.</summary>
		internal string Describe()
		{
			return (string.IsNullOrEmpty(name) ? "" : name + " ") + width + "x" + height;
		}
	}

	public sealed class Texture2D : Texture
	{
		/// <summary>The pixels, row 0 at the bottom as Unity keeps them; null once no longer readable.</summary>
		internal Color32[] pixels;
		internal TextureFormat m_Format;
		bool m_MipChain;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear)
		{
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			m_Format = textureFormat;
			m_MipChain = mipChain;
			Allocate(width, height);
		}

		void Allocate(int w, int h)
		{
			m_Width = Math.Max(w, 1);
			m_Height = Math.Max(h, 1);
			pixels = new Color32[m_Width * m_Height];
			// A new texture is filled with a grey of half alpha, as Unity's are.
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = new Color32(205, 205, 205, 205);
		}

		public TextureFormat format
		{
			get { return m_Format; }
		}

		public override int mipmapCount
		{
			get
			{
				if (!m_MipChain)
					return 1;
				int n = 1, size = Math.Max(m_Width, m_Height);
				while (size > 1)
				{
					size >>= 1;
					n++;
				}
				return n;
			}
		}

		Color32[] Readable()
		{
			if (pixels == null)
				throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
			return pixels;
		}

		public Color32[] GetPixels32()
		{
			return (Color32[])Readable().Clone();
		}

		public Color[] GetPixels()
		{
			return GetPixels(0, 0, m_Width, m_Height);
		}

		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			var src = Readable();
			if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
				throw new ArgumentException("Texture rectangle is out of bounds");
			var result = new Color[blockWidth * blockHeight];
			for (int row = 0; row < blockHeight; row++)
				for (int col = 0; col < blockWidth; col++)
					result[row * blockWidth + col] = src[(y + row) * m_Width + x + col];
			return result;
		}

		public void SetPixels(Color[] colors)
		{
			SetPixels(0, 0, m_Width, m_Height, colors);
		}

		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			var dst = Readable();
			if (colors == null || colors.Length < blockWidth * blockHeight)
				throw new ArgumentException("Array size must be at least width*height");
			for (int row = 0; row < blockHeight; row++)
				for (int col = 0; col < blockWidth; col++)
					dst[(y + row) * m_Width + x + col] = colors[row * blockWidth + col];
		}

		public void SetPixels32(Color32[] colors)
		{
			var dst = Readable();
			if (colors == null || colors.Length < dst.Length)
				throw new ArgumentException("Array size must be at least width*height");
			Array.Copy(colors, dst, dst.Length);
		}

		static int BytesPerPixel(TextureFormat f)
		{
			switch (f)
			{
				case TextureFormat.RGB24:
					return 3;
				case TextureFormat.Alpha8:
				case TextureFormat.R8:
					return 1;
				case TextureFormat.ARGB4444:
					return 2;
				default:
					return 4;
			}
		}

		/// <summary>Fills the pixels from bytes in the texture's format, bottom row first.</summary>
		public void LoadRawTextureData(byte[] data)
		{
			var dst = Readable();
			// DXT1 and DXT5 fall to the default and are read as four bytes of RGBA per pixel,
			// unlike Unity, which expects block-compressed data.
			int bpp = BytesPerPixel(m_Format);
			if (data == null || data.Length < dst.Length * bpp)
				throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0; i < dst.Length; i++)
			{
				int o = i * bpp;
				switch (m_Format)
				{
					case TextureFormat.RGB24:
						dst[i] = new Color32(data[o], data[o + 1], data[o + 2], 255);
						break;
					case TextureFormat.ARGB32:
						dst[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
						break;
					case TextureFormat.BGRA32:
						dst[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]);
						break;
					case TextureFormat.Alpha8:
						dst[i] = new Color32(255, 255, 255, data[o]);
						break;
					case TextureFormat.R8:
						dst[i] = new Color32(data[o], 0, 0, 255);
						break;
					default:
						dst[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
						break;
				}
			}
		}

		public void LoadRawTextureData(IntPtr data, int size)
		{
			var bytes = new byte[size];
			Marshal.Copy(data, bytes, 0, size);
			LoadRawTextureData(bytes);
		}

		public void Apply()
		{
			Apply(true, false);
		}

		public void Apply(bool updateMipmaps)
		{
			Apply(updateMipmaps, false);
		}

		/// <summary>Uploads the pixels; makeNoLongerReadable drops the CPU copy, so later reads and writes fail.</summary>
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
		{
			// updateMipmaps is ignored, as no mip levels are kept, unlike Unity, which rebuilds
			// them.
			Readable();
			if (makeNoLongerReadable)
				pixels = null;
		}

		/// <summary>Compresses to DXT1 (no alpha) or DXT5; the pixels stay readable, as Unity's do.</summary>
		public void Compress(bool highQuality)
		{
			Readable();
			// The pixels are left as they were, unlike Unity, where DXT compression is lossy and
			// later reads give the compressed colours.
			m_Format = m_Format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
		}

		/// <summary>Copies pixels from RenderTexture.active (the screen when none) into this texture at destX, destY.</summary>
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			var dst = Readable();
			var rt = RenderTexture.active;
			int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
			int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
			for (int row = 0; row < h; row++)
				for (int col = 0; col < w; col++)
				{
					int sx = x0 + col, sy = y0 + row, dx = destX + col, dy = destY + row;
					// Pixels outside either texture are skipped quietly, unlike Unity, which logs
					// an error when reading out of bounds.
					if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height)
						continue;
					dst[dy * m_Width + dx] = rt != null ? rt.pixels[sy * sw + sx] : RenderTexture.screenColor;
				}
		}

		public bool Reinitialize(int width, int height)
		{
			Allocate(width, height);
			return true;
		}
	}

	public class RenderTexture : Texture
	{
		static readonly List<RenderTexture> pool = new List<RenderTexture>();
		static RenderTexture s_Active;
		/// <summary>What reading the screen gives (ReadPixels with no active render texture): the last render.</summary>
		internal static Color32 screenColor = new Color32(0, 0, 0, 255);
		internal Color32[] pixels;

		static RenderTexture()
		{
			Host.Resetting += () =>
			{
				s_Active = null;
				pool.Clear();
				screenColor = new Color32(0, 0, 0, 255);
			};
		}

		public int depth { get; set; }

		public RenderTexture(int width, int height, int depth)
		{
			m_Width = width;
			m_Height = height;
			this.depth = depth;
			pixels = new Color32[Math.Max(width * height, 0)];
		}

		public static RenderTexture active
		{
			get { return s_Active != null ? s_Active : null; }
			set { s_Active = value; }
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
		{
			// Matches size and depth only, unlike Unity, which also matches format; pooled
			// textures stay until a host reset, where Unity frees long-unused ones.
			var found = pool.Find(r => r.width == width && r.height == height && r.depth == depthBuffer);
			if (found != null)
			{
				pool.Remove(found);
				return found;
			}
			return new RenderTexture(width, height, depthBuffer);
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (temp != null && !pool.Contains(temp))
				pool.Add(temp);
		}

		/// <summary>Fills the whole texture with one colour (a camera clearing it).</summary>
		internal void Fill(Color32 c)
		{
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = c;
		}
	}

	public sealed class Cubemap : Texture
	{
		public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
		{
			m_Width = m_Height = width;
		}
	}

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; } = 100f;

		public Bounds bounds
		{
			get { return new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)); }
		}
	}
}
