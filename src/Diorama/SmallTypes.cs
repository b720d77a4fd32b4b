using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama
{
	/// <summary>
	/// How a drag changes the prop: across the camera plane, across the floor, or in size.
	/// </summary>
	public enum DragMode
	{
		MovingInXY,
		MovingInXZ,
		Scaling
	}

	/// <summary>
	/// A timeline's prop with the name its keyframes know it by.
	/// </summary>
	[Serializable]
	public class PropWithName
	{
		public string name;
		public Prop prop;
	}

	/// <summary>
	/// One scene of a scene list.
	/// </summary>
	[Serializable]
	public struct TimelineResult
	{
		public string guid;
	}

	public static class ArrayUtils
	{
		/// <summary>
		/// A random element of the array.
		/// </summary>
		public static T Pick<T>(T[] array)
		{
			return array[UnityEngine.Random.Range(0, array.Length)];
		}
	}

	public static class ToggleGroupExtensions
	{
		/// <summary>
		/// Every toggle below the group that belongs to it, on or off.
		/// </summary>
		public static IEnumerable<Toggle> GetToggles(this ToggleGroup group)
		{
			return group.GetComponentsInChildren<Toggle>(true).Where(t => t.group == group);
		}
	}

	public static class TextureScaler
	{
		/// <summary>
		/// Resizes the texture's pixels in place, sampling bilinearly (or the nearest pixel for
		/// FilterMode.Point), then applies them, with mipmaps when asked.
		/// </summary>
		public static void scale(Texture2D tex, int width, int height, FilterMode mode, bool mipmap)
		{
			var source = tex.GetPixels();
			int sw = tex.width, sh = tex.height;
			var result = new Color[width * height];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					float u = (x + 0.5f) * sw / width - 0.5f, v = (y + 0.5f) * sh / height - 0.5f;
					if (mode == FilterMode.Point)
					{
						result[y * width + x] = source[Mathf.Clamp(Mathf.RoundToInt(v), 0, sh - 1) * sw + Mathf.Clamp(Mathf.RoundToInt(u), 0, sw - 1)];
						continue;
					}
					int x0 = Mathf.Clamp(Mathf.FloorToInt(u), 0, sw - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(v), 0, sh - 1);
					int x1 = Mathf.Min(x0 + 1, sw - 1), y1 = Mathf.Min(y0 + 1, sh - 1);
					float fx = Mathf.Clamp01(u - x0), fy = Mathf.Clamp01(v - y0);
					var bottom = Color.Lerp(source[y0 * sw + x0], source[y0 * sw + x1], fx);
					var top = Color.Lerp(source[y1 * sw + x0], source[y1 * sw + x1], fx);
					result[y * width + x] = Color.Lerp(bottom, top, fy);
				}
			}
			tex.Reinitialize(width, height);
			tex.SetPixels(result);
			tex.Apply(mipmap);
		}
	}
}
