using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Diorama
{
	/// <summary>
	/// The scene's input module: gives the scripts the mouse's pointer data, everything under the
	/// pointer front to back, and whether the click being handled counts as a right click.
	/// </summary>
	public class CustomInputModule : StandaloneInputModule
	{
		public static CustomInputModule current { get; private set; }

		/// <summary>Set while a right click is handed on as a submit (ButtonOtherClicks).</summary>
		public static bool ForceRightClick { get; set; }

		void Awake()
		{
			current = this;
		}

		public PointerEventData GetPointerData()
		{
			return GetLastPointerEventData(kMouseLeftId);
		}

		public static bool IsRightClick()
		{
			return ForceRightClick;
		}

		/// <summary>
		/// Fills results with everything under the mouse, UI first, then 3D, front to back.
		/// </summary>
		public static void RaycastMouse(List<RaycastResult> results)
		{
			results.Clear();
			var eventSystem = EventSystem.current;
			if (eventSystem)
				eventSystem.RaycastAll(new PointerEventData(eventSystem) { position = Input.mousePosition }, results);
		}
	}
}
