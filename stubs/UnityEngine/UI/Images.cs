// Stand-in for the Unity engine: UnityEngine.UI Image (a sprite) and RawImage (a texture and its uvRect).
using System.Globalization;

namespace UnityEngine.UI
{
	public class Image : MaskableGraphic
	{
		public enum Type
		{
			Simple = 0,
			Sliced = 1,
			Tiled = 2,
			Filled = 3
		}

		public Sprite sprite { get; set; }
		/// <summary>
		/// Reads null when unset here; Unity's getter falls back to sprite.
		/// </summary>
		public Sprite overrideSprite { get; set; }

		internal override string DumpInfo()
		{
			var s = overrideSprite ?? sprite;
			var t = s?.texture;
			return ((t != null ? "sprite " + t.width + "x" + t.height : "no sprite") + " " + base.DumpInfo()).Trim();
		}
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture { get; set; }
		public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

		internal override string DumpInfo()
		{
			var uv = uvRect == new Rect(0f, 0f, 1f, 1f) ? "" : string.Format(CultureInfo.InvariantCulture, " uv=({0:0.###},{1:0.###},{2:0.###},{3:0.###})", uvRect.x, uvRect.y, uvRect.width, uvRect.height);
			return ((texture != null ? "texture " + texture.width + "x" + texture.height : "no texture") + uv + " " + base.DumpInfo()).Trim();
		}
	}
}
