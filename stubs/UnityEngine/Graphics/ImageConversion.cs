// Stand-in for the Unity engine: ImageConversion (LoadImage, EncodeToPNG/JPG) through StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
	public static class ImageConversion
	{
		/// <summary>The question mark, top row first.</summary>
		static readonly string[] QuestionMark = { "..####..", ".##..##.", ".....##.", "....##..", "...##...", "...##...", "........", "...##..." };

		/// <summary>Decodes a PNG, JPEG or GIF (its first frame) into the texture, resizing it; rows flipped to Unity's bottom-up order.</summary>
		public static bool LoadImage(this Texture2D tex, byte[] data)
		{
			return LoadImage(tex, data, false);
		}

		public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
		{
			if (data == null || data.Length == 0)
				return false;
			ImageResult image;
			try
			{
				image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			}
			catch (Exception)
			{
				// Unity shows a red question mark texture (8x8) for data it cannot decode.
				tex.Reinitialize(8, 8);
				for (int i = 0; i < 64; i++)
					tex.pixels[i] = QuestionMark[7 - i / 8][i % 8] == '#' ? new Color32(255, 0, 0, 255) : new Color32(255, 255, 255, 255);
				return false;
			}
			// As Unity: a JPEG loads as RGB24, other images as ARGB32.
			bool jpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
			tex.m_Format = jpeg ? TextureFormat.RGB24 : TextureFormat.ARGB32;
			tex.Reinitialize(image.Width, image.Height);
			var px = tex.pixels;
			int w = image.Width, h = image.Height;
			for (int y = 0; y < h; y++)
			{
				int srcRow = (h - 1 - y) * w * 4;
				for (int x = 0; x < w; x++)
				{
					int o = srcRow + x * 4;
					px[y * w + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
				}
			}
			if (markNonReadable)
				tex.Apply(false, true);
			return true;
		}

		static byte[] TopDown(Texture2D tex, bool alpha)
		{
			var px = tex.GetPixels32();
			int w = tex.width, h = tex.height, n = alpha ? 4 : 3;
			var data = new byte[w * h * n];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					var c = px[(h - 1 - y) * w + x];
					int o = (y * w + x) * n;
					data[o] = c.r;
					data[o + 1] = c.g;
					data[o + 2] = c.b;
					if (alpha)
						data[o + 3] = c.a;
				}
			return data;
		}

		public static byte[] EncodeToPNG(this Texture2D tex)
		{
			bool alpha = tex.format != TextureFormat.RGB24;
			var data = TopDown(tex, alpha);
			using (var ms = new MemoryStream())
			{
				new ImageWriter().WritePng(data, tex.width, tex.height, alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
				return ms.ToArray();
			}
		}

		public static byte[] EncodeToJPG(this Texture2D tex, int quality)
		{
			var data = TopDown(tex, false);
			using (var ms = new MemoryStream())
			{
				new ImageWriter().WriteJpg(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Clamp(quality, 1, 100));
				return ms.ToArray();
			}
		}
	}
}
