/*
 * Checks two components in scenes built in the test host: PinchMove carrying a collider near the
 * hand, and Listeners removing only the handlers it added to UI controls. Each test advances
 * frames through Script and compares exact values or the order of logged events.
 */
using System.Collections.Generic;
using Diorama;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class UiTests : EngineTest
	{
		[Fact]
		public void PinchMoveCarriesTheNearObjectWhileEnabled()
		{
			PinchMove hand = null;
			Transform near = null, far = null;
			Host.Build(() =>
			{
				hand = new GameObject("Hand").AddComponent<PinchMove>();
				hand.layerMask = LayerMask.GetMask("Default");
				hand.enabled = false;
				near = new GameObject("Near", typeof(BoxCollider)).transform;
				near.position = new Vector3(0.15f, 0f, 0f);
				near.localScale = Vector3.one * 0.1f;
				far = new GameObject("Far", typeof(BoxCollider)).transform;
				far.position = new Vector3(3f, 0f, 0f);
			});
			Script("wait 1");
			// Near sits 0.15 from the hand's start and Far sits 3 away. After one enabled frame,
			// Near takes the hand's 1-unit move up and its 90° yaw while Far stays put; once the
			// hand is disabled, its later move leaves Near where it was.
			hand.enabled = true;
			hand.transform.position = new Vector3(0f, 1f, 0f);
			hand.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
			Script("wait 1");
			Assert.Equal(new Vector3(0.15f, 1f, 0f), near.position);
			Assert.Equal(90f, near.eulerAngles.y, 3);
			Assert.Equal(new Vector3(3f, 0f, 0f), far.position);
			hand.enabled = false;
			hand.transform.position = new Vector3(0f, 5f, 0f);
			Script("wait 1");
			Assert.Equal(new Vector3(0.15f, 1f, 0f), near.position);
		}

		[Fact]
		public void ListenersRemoveAllDetachesOnlyItsOwnListeners()
		{
			var log = new List<string>();
			Button button = null;
			Slider slider = null;
			Host.Build(() =>
			{
				new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
				var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
				button = new GameObject("Button", typeof(Image), typeof(Button)).GetComponent<Button>();
				button.transform.SetParent(canvas.transform, false);
				((RectTransform)button.transform).anchoredPosition = new Vector2(-200f, 0f);
				slider = new GameObject("Slider", typeof(Image), typeof(Slider)).GetComponent<Slider>();
				slider.transform.SetParent(canvas.transform, false);
				((RectTransform)slider.transform).anchoredPosition = new Vector2(200f, 0f);
				button.onClick.AddListener(() => log.Add("other click"));
				slider.onValueChanged.AddListener(v => log.Add("other " + v));
			});
			// These listeners are added after the controls' own handlers, so each event logs the
			// other handler first; the slider click logs 0.5.
			var listeners = new Listeners().Add(button, () => log.Add("click")).Add(slider, v => log.Add("slide " + v));
			Script("ui Canvas/Button", "ui Canvas/Slider");
			Assert.Equal(new[] { "other click", "click", "other 0.5", "slide 0.5" }, log);
			listeners.RemoveAll();
			log.Clear();
			// After RemoveAll, setting the value to 0 and clicking again reach only the handlers
			// added in Build.
			slider.value = 0f;
			Script("ui Canvas/Button", "ui Canvas/Slider");
			Assert.Equal(new[] { "other 0", "other click", "other 0.5" }, log);
		}
	}
}
