// Stand-in for the Unity engine: Camera, a perspective (or orthographic) projection from fieldOfView,
// the clip planes and the transform, over the screen or the camera's target; Camera.main by tag.
using System.Linq;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		Color = 2,
		SolidColor = 2,
		Depth = 3,
		Nothing = 4
	}

	public sealed partial class Camera : Behaviour
	{
		float m_Aspect = -1f;

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		/// <summary>The viewport, normalized.</summary>
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

		/// <summary>The enabled camera tagged MainCamera.</summary>
		public static Camera main
		{
			get { return allCameras.FirstOrDefault(c => c.CompareTag("MainCamera")); }
		}

		public static Camera[] allCameras
		{
			get { return FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); }
		}

		/// <summary>Width over height of the target (its target texture, or the screen), unless set.</summary>
		public float aspect
		{
			get { return m_Aspect > 0f ? m_Aspect : pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; }
			set { m_Aspect = value; }
		}

		Vector2 TargetPixels
		{
			get
			{
				var t = targetTexture;
				return t != null ? new Vector2(t.width, t.height) : new Vector2(Screen.width, Screen.height);
			}
		}

		public Rect pixelRect
		{
			get
			{
				var t = TargetPixels;
				var r = rect;
				return new Rect(r.x * t.x, r.y * t.y, r.width * t.x, r.height * t.y);
			}
		}

		public int pixelWidth
		{
			get { return (int)pixelRect.width; }
		}

		public int pixelHeight
		{
			get { return (int)pixelRect.height; }
		}

		/// <summary>Half the view's width and height at one unit in front (perspective) or in world units (orthographic).</summary>
		Vector2 HalfExtent
		{
			get
			{
				float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
				return new Vector2(h * aspect, h);
			}
		}

		/// <summary>x, y in 0..1 across the view; z the distance in front of the camera in world units.</summary>
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			var d = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			var e = HalfExtent;
			float k = orthographic ? 1f : (d.z == 0f ? 1e-6f : d.z);
			return new Vector3(d.x / (k * e.x) * 0.5f + 0.5f, d.y / (k * e.y) * 0.5f + 0.5f, d.z);
		}

		public Vector3 ViewportToScreenPoint(Vector3 position)
		{
			var r = pixelRect;
			return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
		}

		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			var r = pixelRect;
			return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			return ViewportToScreenPoint(WorldToViewportPoint(position));
		}

		/// <summary>A ray from the near plane through the viewport point.</summary>
		public Ray ViewportPointToRay(Vector3 position)
		{
			var e = HalfExtent;
			var across = new Vector3((position.x * 2f - 1f) * e.x, (position.y * 2f - 1f) * e.y, 0f);
			var rot = transform.rotation;
			if (orthographic)
				return new Ray(transform.position + rot * (across + new Vector3(0f, 0f, nearClipPlane)), rot * Vector3.forward);
			var dir = across + Vector3.forward;
			return new Ray(transform.position + rot * (dir * nearClipPlane), rot * dir);
		}

		public Ray ScreenPointToRay(Vector3 pos)
		{
			return ViewportPointToRay(ScreenToViewportPoint(pos));
		}

		internal override string DumpInfo()
		{
			return (orthographic ? "ortho size=" + orthographicSize : "fov=" + fieldOfView) + " depth=" + depth + (CompareTag("MainCamera") ? " main" : "");
		}
	}
}
