/*
 * Logs the object's name on each pointer-down event and forwards the event data to the PointerDown
 * delegate when one is assigned.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Diorama
{
	public class PointerEvents : MonoBehaviour, IPointerDownHandler
	{
		public delegate void Handler(PointerEventData eventData);
		public Handler PointerDown;

		public void OnPointerDown(PointerEventData eventData)
		{
			Debug.Log(gameObject.name + " Was Clicked.");
			if (PointerDown != null)
			{
				PointerDown(eventData);
			}
		}
	}
}
