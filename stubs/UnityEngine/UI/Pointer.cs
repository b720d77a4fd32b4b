// Stand-in for the Unity engine: the UI part's frame hooks (canvases fit the screen, OnMouse and
// OnTriggerExit messages, the event system's input) and the input-script commands ui, hover and type.
#pragma warning disable CA2255 // the UI hooks must be in place before the first frame
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
	static class Pointer
	{
		[ModuleInitializer]
		internal static void Register()
		{
			Host.PreUpdate += Frame;
			Host.Resetting += () =>
			{
				Physics.ResetMouse();
				EventSystem.ResetAll();
			};
			Host.ScreenPositionOf = ScreenPosition;
		}

		static void Frame()
		{
			Canvas.FitAll();
			Physics.SendMouseMessages();
			Physics.SendTriggerMessages();
			var es = EventSystem.current;
			if (es != null && es.isActiveAndEnabled)
				es.Tick();
		}

		static string ScreenPosition(Transform t)
		{
			var p = ScreenPoint(t.gameObject);
			return p == null ? null : string.Format(CultureInfo.InvariantCulture, "({0:0.#},{1:0.#})", p.Value.x, p.Value.y);
		}

		/// <summary>Where an object stands on the screen: the centre of a UI rectangle, or of a 3D object's collider (else its position) seen through Camera.main.</summary>
		static Vector2? ScreenPoint(GameObject go)
		{
			if (go.transform is RectTransform rt)
				return rt.ScreenRect()?.center;
			var cam = Camera.main;
			if (cam == null)
				return null;
			var col = go.GetComponent<Collider>();
			var p = cam.WorldToScreenPoint(col != null ? col.bounds.center : go.transform.position);
			return p.z > 0f ? (Vector2?)p : null;
		}

		static GameObject Target(string command, string path)
		{
			var go = Host.FindPath(path);
			if (go == null)
				Debug.LogError(command + ": no object at " + path);
			else if (ScreenPoint(go) == null)
				Debug.LogError(command + ": " + path + " is not on the screen");
			else
				return go;
			return null;
		}

		/// <summary>ui PATH: a left click at the centre of the object: the pointer moves there and goes down for a frame, then up for a frame.</summary>
		[InputCommand("ui")]
		static void UiCommand(string path)
		{
			var go = Target("ui", path);
			if (go == null)
				return;
			Input.mousePosition = ScreenPoint(go).Value;
			var es = EventSystem.current;
			if (es != null)
			{
				var hits = new List<RaycastResult>();
				es.RaycastAll(new PointerEventData(es) { position = Input.mousePosition }, hits);
				var top = hits.FirstOrDefault().gameObject;
				if (top == null || !top.transform.IsChildOf(go.transform))
					Debug.LogWarning("ui: " + path + " is covered by " + (top != null ? Host.PathOf(top) : "nothing that takes the pointer"));
			}
			Input.Press(0);
			Host.Frame();
			Input.Release(0);
			Host.Frame();
		}

		/// <summary>hover PATH: the pointer moves to the centre of the UI or 3D object and a frame runs.</summary>
		[InputCommand("hover")]
		static void HoverCommand(string path)
		{
			var go = Target("hover", path);
			if (go == null)
				return;
			Input.mousePosition = ScreenPoint(go).Value;
			Host.Frame();
		}

		/// <summary>type TEXT: the text is typed into the selected input field during one frame.</summary>
		[InputCommand("type")]
		static void TypeCommand(string text)
		{
			var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
			var field = selected != null ? selected.GetComponent<TextEntry>() : null;
			if (field == null)
				Debug.LogWarning("type: no input field is selected");
			else if (!field.isFocused)
				field.ActivateInputField();
			Input.inputString = text;
			Host.Frame();
		}
	}
}
