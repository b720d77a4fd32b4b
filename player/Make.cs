// The start: small helpers that build scene objects, UI controls and blank placeholder art in code.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
	/// <summary>
	/// Shared builders that create named objects, optionally parented, and fill in the UI and
	/// render components that scene code needs.
	/// </summary>
	public static class Make
	{
		public static GameObject Obj(string name, Transform parent = null, params Type[] components)
		{
			var go = new GameObject(name, components);
			// The object is parented without keeping its world position, so its local position,
			// rotation and scale stay at their defaults under the parent.
			if (parent)
				go.transform.SetParent(parent, false);
			return go;
		}

		public static T Add<T>(string name, Transform parent = null) where T : Component
		{
			return Obj(name, parent).AddComponent<T>();
		}

		/// <summary>A UI object at (x, y) from its parent's centre, w by h.</summary>
		public static RectTransform UI(string name, Transform parent, float x = 0f, float y = 0f, float w = 100f, float h = 30f)
		{
			// Passing RectTransform to the constructor makes the transform a RectTransform, so the
			// cast holds. Its anchors stay at the default centre, which is why x and y count from
			// the parent's centre.
			var rt = (RectTransform)Obj(name, parent, typeof(RectTransform)).transform;
			rt.anchoredPosition = new Vector2(x, y);
			rt.sizeDelta = new Vector2(w, h);
			return rt;
		}

		public static T UI<T>(string name, Transform parent, float x = 0f, float y = 0f, float w = 100f, float h = 30f) where T : Component
		{
			return UI(name, parent, x, y, w, h).gameObject.AddComponent<T>();
		}

		public static Canvas Canvas(string name, Transform parent = null, RenderMode mode = RenderMode.ScreenSpaceOverlay)
		{
			// The canvas is made at UI's default size of 100 by 30. In screen space overlay mode
			// Unity sizes the canvas to the screen instead.
			var canvas = UI<Canvas>(name, parent);
			canvas.renderMode = mode;
			canvas.gameObject.AddComponent<CanvasScaler>();
			canvas.gameObject.AddComponent<GraphicRaycaster>();
			return canvas;
		}

		public static TMP_Text Label(string name, Transform parent, string text, float x = 0f, float y = 0f, float w = 100f, float h = 30f)
		{
			var label = UI<TextMeshProUGUI>(name, parent, x, y, w, h);
			label.text = text;
			return label;
		}

		public static Button Button(string name, Transform parent, string label, float x = 0f, float y = 0f, float w = 100f, float h = 30f)
		{
			var image = UI<Image>(name, parent, x, y, w, h);
			// The label gets the button's own size at its centre, so its text covers the whole
			// button. Even an empty label makes the child that callers read back with
			// GetComponentInChildren.
			Label("Label", image.transform, label, 0f, 0f, w, h);
			return image.gameObject.AddComponent<Button>();
		}

		public static Slider Slider(string name, Transform parent, float x = 0f, float y = 0f, float w = 160f, float h = 20f)
		{
			var image = UI<Image>(name, parent, x, y, w, h);
			return image.gameObject.AddComponent<Slider>();
		}

		public static void EventSystem<TModule>() where TModule : BaseInputModule
		{
			var es = Obj("EventSystem", null, typeof(EventSystem));
			es.AddComponent<TModule>();
		}

		public static Texture2D Blank()
		{
			// A 4 by 4 texture has 16 pixels, the length of the array. Apply uploads the opaque
			// white pixels so the texture can be drawn.
			var tex = new Texture2D(4, 4);
			var white = new Color32[16];
			Array.Fill(white, new Color32(255, 255, 255, 255));
			tex.SetPixels32(white);
			tex.Apply();
			return tex;
		}

		public static Material Material(string shader = "Standard")
		{
			return new Material(Shader.Find(shader));
		}

		/// <summary>A quad of size 1 facing -z, with a blank material.</summary>
		public static MeshRenderer Quad(string name, Transform parent, int layer = 0)
		{
			var go = Obj(name, parent);
			go.layer = layer;
			// The quad mesh is the post-processing package's shared primitive, while each quad
			// gets its own new material.
			go.AddComponent<MeshFilter>().sharedMesh = UnityEngine.Rendering.PostProcessing.MeshUtilities.GetPrimitive(PrimitiveType.Quad);
			var r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = Material();
			return r;
		}
	}
}
