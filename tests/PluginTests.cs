using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>The scripts built on the plug-in stand-ins: tweened popups and menus, Doodle animations, capture modes.</summary>
	public class PluginTests : EngineTest
	{
		static void Near(Vector3 expected, Vector3 actual)
		{
			Assert.True(Vector3.Distance(expected, actual) < 1e-3f, "expected " + expected + " got " + actual);
		}

		/// <summary>A popup whose one item opens at (0,1,0) and closes shrunk to nothing at (0,-1,0).</summary>
		static PopupAnimator Popup(string name, Transform parent, out Transform item)
		{
			var root = new GameObject(name);
			root.transform.SetParent(parent, false);
			var it = new GameObject("Item").transform;
			it.SetParent(root.transform, false);
			var popup = root.AddComponent<PopupAnimator>();
			popup.stateOpen.Add(new PopupAnimator.PopupState(it) { localPosition = new Vector3(0, 1, 0), localEulerAngles = new Vector3(0, 0, 30) });
			popup.stateClosed.Add(new PopupAnimator.PopupState(it) { localPosition = new Vector3(0, -1, 0), localScale = Vector3.zero });
			item = it;
			return popup;
		}

		[Fact]
		public void PopupAnimatorShowsAndHides()
		{
			PopupAnimator popup = null;
			Transform item = null;
			Host.Build(() => popup = Popup("Popup", null, out item));
			Script("wait 2");
			Near(Vector3.zero, item.localScale);

			popup.Show();
			Assert.True(item.gameObject.activeSelf);
			Script("wait 10");
			Assert.True(popup.IsTweening);
			Assert.True(Host.RunUntil(() => !popup.IsTweening, 120));
			Near(new Vector3(0, 1, 0), item.localPosition);
			Near(Vector3.one, item.localScale);
			Assert.Equal(30f, item.localEulerAngles.z, 2);
			Assert.True(item.gameObject.activeSelf);

			popup.Hide();
			Script("wait 5");
			Assert.True(item.gameObject.activeSelf);
			Assert.True(Host.RunUntil(() => !item.gameObject.activeSelf, 60));
			Near(new Vector3(0, -1, 0), item.localPosition);
			// the X scale runs 1.2 times as long as the others
			Script("wait 30");
			Near(Vector3.zero, item.localScale);
		}
	}
}
