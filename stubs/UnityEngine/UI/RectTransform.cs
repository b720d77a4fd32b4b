// Stand-in for the Unity engine: RectTransform (anchors, pivot, sizeDelta, anchoredPosition, rect,
// corners) and its rectangle on the screen; Canvas, CanvasGroup and RectTransformUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
	public sealed partial class RectTransform : Transform
	{
		Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchoredPosition;
		Vector2 m_SizeDelta = new Vector2(100f, 100f);
		Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
		/// <summary>The local x, y last derived from the layout: a different localPosition was set from outside.</summary>
		Vector2 m_Synced;

		internal RectTransform()
		{
		}

		public Vector2 anchorMin
		{
			get { return m_AnchorMin; }
			set { Relayout(() => m_AnchorMin = value); }
		}

		public Vector2 anchorMax
		{
			get { return m_AnchorMax; }
			set { Relayout(() => m_AnchorMax = value); }
		}

		public Vector2 sizeDelta
		{
			get { return m_SizeDelta; }
			set { Relayout(() => m_SizeDelta = value); }
		}

		public Vector2 anchoredPosition
		{
			get
			{
				Absorb();
				return m_AnchoredPosition;
			}
			set
			{
				m_AnchoredPosition = value;
				Apply();
			}
		}

		/// <summary>The rectangle in local space: size from the parent's rect, the anchors and sizeDelta; placed by the pivot.</summary>
		public Rect rect
		{
			get
			{
				var size = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
				return new Rect(-Vector2.Scale(m_Pivot, size), size);
			}
		}

		Rect ParentRect
		{
			get { return m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); }
		}

		Vector2 AnchorReference
		{
			get
			{
				var pr = ParentRect;
				var a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
				return pr.min + Vector2.Scale(pr.size, a);
			}
		}

		void Absorb()
		{
			var xy = (Vector2)m_LocalPosition;
			if (xy != m_Synced)
				m_AnchoredPosition = xy - AnchorReference;
		}

		void Apply()
		{
			var xy = AnchorReference + m_AnchoredPosition;
			m_LocalPosition = new Vector3(xy.x, xy.y, m_LocalPosition.z);
			m_Synced = xy;
			hasChanged = true;
		}

		/// <summary>Changes the layout keeping every rect below at its anchored position, as Unity does when a parent resizes.</summary>
		internal void Relayout(Action change)
		{
			var below = GetComponentsInChildren<RectTransform>(true);
			foreach (var r in below)
				r.Absorb();
			change();
			foreach (var r in below)
				r.Apply();
		}

		internal override void OnParentChanged()
		{
			Relayout(() => { });
		}

		internal override void CopyLayoutFrom(Transform source)
		{
			if (!(source is RectTransform r))
				return;
			m_AnchorMin = r.m_AnchorMin;
			m_AnchorMax = r.m_AnchorMax;
			m_AnchoredPosition = r.m_AnchoredPosition;
			m_SizeDelta = r.m_SizeDelta;
			m_Pivot = r.m_Pivot;
			m_Synced = r.m_Synced;
		}

		public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
		{
			var d = m_SizeDelta;
			d[(int)axis] = size - ParentRect.size[(int)axis] * (m_AnchorMax[(int)axis] - m_AnchorMin[(int)axis]);
			sizeDelta = d;
		}

		public enum Axis
		{
			Horizontal = 0,
			Vertical = 1
		}

		/// <summary>Bottom left, top left, top right, bottom right, in local space.</summary>
		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			var r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
		}

		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			GetLocalCorners(fourCornersArray);
			var m = localToWorldMatrix;
			for (int i = 0; i < 4; i++)
				fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
		}

		/// <summary>The rectangle it covers on the screen, in pixels from the bottom left; null outside any camera's view.</summary>
		internal Rect? ScreenRect()
		{
			var canvas = gameObject.GetComponentInParent<Canvas>(true)?.rootCanvas;
			canvas?.Fit();
			var corners = new Vector3[4];
			GetWorldCorners(corners);
			Camera cam = null;
			if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null))
			{
				cam = canvas?.worldCamera ?? Camera.main;
				if (cam == null)
					return null;
			}
			float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
			foreach (var c in corners)
			{
				var p = cam == null ? c : cam.WorldToScreenPoint(c);
				xMin = Mathf.Min(xMin, p.x);
				yMin = Mathf.Min(yMin, p.y);
				xMax = Mathf.Max(xMax, p.x);
				yMax = Mathf.Max(yMax, p.y);
			}
			return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
		}

		/// <summary>Places a root canvas: its rect covers size units, centred at position, one unit to scale world units.</summary>
		internal void FitScreen(Vector2 size, Vector3 position, Quaternion rotation, float scale)
		{
			var half = new Vector2(0.5f, 0.5f);
			if (m_SizeDelta == size && m_AnchorMin == Vector2.zero && m_AnchorMax == Vector2.zero && m_Pivot == half
				&& m_LocalPosition == position && m_LocalRotation == rotation && m_LocalScale == new Vector3(scale, scale, scale))
				return;
			Relayout(() =>
			{
				m_AnchorMin = m_AnchorMax = Vector2.zero;
				m_Pivot = half;
				m_SizeDelta = size;
			});
			m_LocalRotation = rotation;
			m_LocalScale = new Vector3(scale, scale, scale);
			m_LocalPosition = position;
			m_AnchoredPosition = m_Synced = position;
			hasChanged = true;
		}

		internal override string DumpInfo()
		{
			var r = ScreenRect();
			return r == null ? null : string.Format(CultureInfo.InvariantCulture, "rect=({0:0.#},{1:0.#},{2:0.#},{3:0.#})", r.Value.x, r.Value.y, r.Value.width, r.Value.height);
		}
	}

	public enum RenderMode
	{
		ScreenSpaceOverlay = 0,
		ScreenSpaceCamera = 1,
		WorldSpace = 2
	}

	/// <summary>A root canvas in screen space covers the screen: its rect is the screen divided by its scale.</summary>
	public sealed class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public float planeDistance { get; set; } = 100f;
		public int sortingOrder { get; set; }
		float m_ScaleFactor = 1f;

		public float scaleFactor
		{
			get
			{
				var scaler = isRootCanvas ? GetComponent<UI.CanvasScaler>() : null;
				return scaler != null && scaler.enabled ? scaler.ScaleFor(renderMode) : m_ScaleFactor;
			}
			set { m_ScaleFactor = value; }
		}

		public bool isRootCanvas
		{
			get { return transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null; }
		}

		public Canvas rootCanvas
		{
			get
			{
				var all = GetComponentsInParent<Canvas>(true);
				return all.Length == 0 ? this : all[all.Length - 1];
			}
		}

		/// <summary>A root screen-space canvas stands over the screen, one canvas unit to scaleFactor pixels.</summary>
		internal void Fit()
		{
			if (!isRootCanvas || renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt))
				return;
			float s = scaleFactor;
			var cam = renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
			if (cam == null)
			{
				rt.FitScreen(new Vector2(Screen.width / s, Screen.height / s), new Vector3(Screen.width / 2f, Screen.height / 2f, 0f), Quaternion.identity, s);
				return;
			}
			// In front of the camera at planeDistance, filling its view.
			float viewHeight = cam.orthographic ? 2f * cam.orthographicSize : 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * planeDistance;
			var ct = cam.transform;
			rt.FitScreen(new Vector2(cam.pixelWidth / s, cam.pixelHeight / s), ct.position + ct.forward * planeDistance, ct.rotation, viewHeight * s / cam.pixelHeight);
		}

		internal static void FitAll()
		{
			foreach (var c in FindObjectsOfType<Canvas>())
				c.Fit();
		}
	}

	/// <summary>Fades and blocks the UI below it: alpha, interactable and blocksRaycasts are combined down the hierarchy.</summary>
	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }

		internal static IEnumerable<CanvasGroup> Over(GameObject go)
		{
			foreach (var g in go.GetComponentsInParent<CanvasGroup>())
			{
				if (!g.enabled)
					continue;
				yield return g;
				if (g.ignoreParentGroups)
					yield break;
			}
		}

		internal static bool AllowsInteraction(GameObject go)
		{
			return Over(go).All(g => g.interactable);
		}

		internal static bool BlocksRaycasts(GameObject go)
		{
			return Over(go).All(g => g.blocksRaycasts);
		}

		internal override string DumpInfo()
		{
			return string.Format(CultureInfo.InvariantCulture, "alpha={0:0.##}", alpha);
		}
	}

	public static class RectTransformUtility
	{
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
		{
			var r = rect.ScreenRect();
			return r != null && r.Value.Contains(screenPoint);
		}

		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
		{
			return RectangleContainsScreenPoint(rect, screenPoint);
		}
	}
}
