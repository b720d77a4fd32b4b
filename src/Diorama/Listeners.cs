/*
 * Attaches click and slider listeners and remembers each pair, so RemoveAll can later detach
 * exactly those listeners and empty both maps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Diorama
{
	public class Listeners
	{
		Dictionary<Button, UnityAction> callbacks = new Dictionary<Button, UnityAction>();
		Dictionary<Slider, UnityAction<float>> sliderCallbacks = new Dictionary<Slider, UnityAction<float>>();

		public Listeners Add(Slider slider, UnityAction<float> cb)
		{
			// Null or destroyed sliders are skipped. A slider already tracked makes Dictionary.Add
			// throw, and the exception is logged against that slider rather than breaking the
			// chain.
			if (slider)
			{
				try
				{
					slider.onValueChanged.AddListener(cb);
					sliderCallbacks.Add(slider, cb);
				}
				catch (Exception e)
				{
					Debug.LogException(e, slider);
				}
			}
			// Returning this lets registrations be chained.
			return this;
		}

		public Listeners Add(Button button, UnityAction cb)
		{
			if (button)
			{
				try
				{
					button.onClick.AddListener(cb);
					callbacks.Add(button, cb);
				}
				catch (Exception e)
				{
					Debug.LogException(e, button);
				}
			}
			return this;
		}

		public void RemoveAll()
		{
			foreach (var kvp in callbacks)
				kvp.Key.onClick.RemoveListener(kvp.Value);
			callbacks.Clear();

			foreach (var kvp in sliderCallbacks)
				kvp.Key.onValueChanged.RemoveListener(kvp.Value);
			sliderCallbacks.Clear();
		}
	}
}
