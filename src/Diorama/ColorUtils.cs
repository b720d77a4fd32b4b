/*
 * Replaces a color's hue in place by an HSV round trip, keeping its saturation, value and alpha.
 */
using UnityEngine;

namespace Diorama
{
	public static class ColorUtils
	{
		static float h;
		static float s;
		static float v;

		public static void SetHue(this ref Color color, float hue)
		{
			var a = color.a;
			Color.RGBToHSV(color, out h, out s, out v);
			color = Color.HSVToRGB(hue, s, v);
			color.a = a;
		}
	}
}
