/*
 * Tests editing the device app's stage with scripted mouse and key input. Edit opens the first
 * template and fills the stage and placer fields, so every test calls it first. At turns a world
 * position into a "mouse x y" command through Camera.main, and Drag presses, moves by a pixel
 * offset and releases. Positions are compared within a tolerance through V.
 */
using System.IO;
using System.Linq;
using Diorama;
using Player;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>J10, J11, J12, J14: editing the stage of the device app with the mouse and keys.</summary>
	public class EditingTests : EngineTest
	{
		TimelineStage stage;
		PropPlacer placer;

		/// <summary>The device app's main scene, a template opened from the template menu, the camera settled.</summary>
		void Edit()
		{
			Open(Device);
			// The final 900 waits let the camera settle before any screen positions are taken from
			// it.
			Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Templates/Template(Clone)", "wait 900");
			stage = UIState.Instance.stage;
			placer = UIState.Instance.placer;
		}

		PlaceableProp[] Props => stage.GetComponentsInChildren<PlaceableProp>();

		static string At(Transform t)
		{
			// WorldToScreenPoint gives pixel coordinates, the units the mouse command takes.
			var p = Camera.main.WorldToScreenPoint(t.position);
			return $"mouse {p.x} {p.y}";
		}

		/// <summary>The mouse onto a button of the selected prop's PropUI.</summary>
		static string At(System.Func<PropUI, Component> button) => At(button(Object.FindObjectOfType<PropUI>()).transform);

		/// <summary>A press at the mouse, a move by (dx, dy) and a release, with button b.</summary>
		static void Drag(int b, float dx, float dy)
		{
			var p = Input.mousePosition;
			// The move is relative to the mouse position read before the press, with two waits
			// after each step.
			Script($"down {b}", "wait 2", $"mouse {p.x + dx} {p.y + dy}", "wait 2", $"up {b}", "wait 2");
		}

		[Fact]
		public void J10SelectMoveScaleCopyFlipLockCycleAndDelete()
		{
			Edit();
			var cat = Props.Single();
			Script(At(cat.transform), "click 0", "wait 2");
			Assert.Equal(new[] { cat }, placer.SelectedProps);
			var p = cat.transform.position;
			Drag(0, 250f, -120f);
			// A left drag of 250 by -120 pixels moves the prop about 0.79 right and 0.42 down in
			// world units.
			Assert.Equal(p + new Vector3(0.79f, -0.42f, 0f), cat.transform.position, new V(0.02f));
			Drag(1, 0f, 100f);
			// A right drag of 100 pixels up pushes the prop 0.28 along z; Shift with a left drag
			// 100 down brings it back.
			Assert.Equal(p.z + 0.28f, cat.transform.position.z, 0.02f);
			Script("keydown LeftShift");
			Drag(0, 0f, -100f);
			Script("keyup LeftShift", At(u => u.MoveButton.transform));
			Assert.Equal(p.z, cat.transform.position.z, 0.02f);
			Drag(0, 0f, 50f);
			// Through the move button, 50 pixels move z by 0.14, half of the 100-pixel step.
			Assert.Equal(p.z + 0.14f, cat.transform.position.z, 0.02f);
			Script(At(u => u.ScaleButton.transform));
			Drag(0, -40f, 40f);
			// The scale drag grows both axes equally, beyond 1.1.
			Assert.True(cat.PropScale.x > 1.1f && Mathf.Abs(cat.PropScale.x - cat.PropScale.y) < 1e-5f);
			var s = cat.PropScale.x;
			Script(At(cat.transform), "down 0", "wait 2", "scroll 1", "wait 1", "keydown UpArrow", "wait 5", "keyup UpArrow", "up 0", "wait 2");
			// Expected: one wheel step of 1.1, then five waits of UpArrow at 1/60 growth each.
			// Since (1 + 1/60)^5 is about 1.086, the total is about 1.195 times s.
			Assert.Equal(s * 1.1f * Mathf.Pow(1f + 1f / 60f, 5), cat.PropScale.x, 0.01f);
			Script("ui Canvas/Editing/Button Lock", "wait 2");
			Assert.True(stage.IsLocked(cat));
			// The Editing Lock button locks the prop; the PropUI lock button unlocks it.
			Script(At(u => u.buttonLock), "click 0", "wait 2");
			Assert.False(stage.IsLocked(cat));
			Script(At(cat.transform), "click 0", "wait 2", "keydown LeftAlt");
			Drag(0, -150f, 0f);
			Script("keyup LeftAlt");
			Drag(2, 0f, -150f);
			// After the Alt drag and the middle drag there are three props, and the selected one
			// is not the cat.
			Assert.Equal(3, Props.Length);
			var copy = placer.SelectedProps.Single();
			Assert.NotEqual(cat, copy);
			Script("ui Canvas/Editing/Button Flip", "wait 30");
			// Flip makes the copy's x scale negative; Delete then takes the stage back to two
			// props.
			Assert.True(copy.PropScale.x < 0f);
			Script("key Delete", "wait 2");
			Assert.Equal(2, Props.Length);
			// Two props stacked under the mouse: each click selects the next one.
			Script(At(cat.transform), "click 0", "wait 2");
			var first = placer.SelectedProps.Single();
			Script("click 0", "wait 2");
			var second = placer.SelectedProps.Single();
			Script("click 0", "wait 2");
			Assert.NotEqual(first, second);
			Assert.Equal(first, placer.SelectedProps.Single());
			var trash = ((RectTransform)placer.TrashHover.transform).position;
			// Dragging the selected prop onto the trash deletes it, leaving only the second.
			Drag(0, trash.x - Input.mousePosition.x, trash.y - Input.mousePosition.y);
			Assert.Equal(new[] { second }, Props);

			// another wheel speed scales the wheel's step alone; a drag still moves the prop
			placer.MouseWheelSpeed = 2f;
			var from = Camera.main.WorldToScreenPoint(second.transform.position);
			Script(At(second.transform));
			Drag(0, 250f, -120f);
			// The dragged prop stays under the mouse to within one pixel.
			Assert.Equal(from + new Vector3(250f, -120f, 0f), Camera.main.WorldToScreenPoint(second.transform.position), new V(1f));
		}

		[Fact]
		public void J11KeyframesSwitchTweenAndPlayInALoop()
		{
			Edit();
			var cat = Props.Single();
			var p = cat.transform.position;
			// Keyframe 2 is created, and the cat is moved 200 pixels in it.
			Script("ui Canvas/Editing/Button Keyframe 2", "wait 2", At(cat.transform));
			Drag(0, 200f, 0f);
			var q = cat.transform.position;
			Assert.Equal(2, stage.GetNumKeyframes());
			Script("ui Canvas/Editing/Button Keyframe 1", "wait 2");
			Assert.Equal(p, cat.transform.position, new V(0.01f));
			Script("ui Canvas/Editing/Toggle Play", "wait 80");
			// After 80 waits of play, keyframe index 1 is current and the cat is between p and q,
			// at least 0.1 from each.
			Assert.Equal(1, stage.CurrentKeyframeIndex());
			Assert.InRange(cat.transform.position.x, p.x + 0.1f, q.x - 0.1f);
			Script("wait 30");
			Assert.Equal(q, cat.transform.position, new V(0.01f));
			Script("wait 60");
			// Sixty waits later, play has looped back to keyframe 0 and the cat is at p again.
			Assert.Equal(p, cat.transform.position, new V(0.01f));
			Assert.Equal(0, stage.CurrentKeyframeIndex());
		}

		[Fact]
		public void J12UndoAndRedoWithTheKeys()
		{
			Edit();
			var cat = Props.Single();
			var p = cat.transform.position;
			Script(At(cat.transform), "click 0", "wait 2");
			Drag(0, 200f, 0f);
			var q = cat.transform.position;
			Drag(0, 0f, -100f);
			var r = cat.transform.position;
			Vector3 Cat() => stage.transform.Find("cat-1").position;
			Script("keydown LeftControl", "key Z", "wait 2");
			Assert.Equal(q, Cat(), new V(0.01f));
			Script("key Y", "wait 2");
			Assert.Equal(r, Cat(), new V(0.01f));
			Script("key Z", "wait 2");
			Assert.Equal(q, Cat(), new V(0.01f));
			// Ctrl+Shift+Z redoes, the same as Ctrl+Y.
			Script("keydown LeftShift", "key Z", "wait 2", "keyup LeftShift", "keyup LeftControl");
			Assert.Equal(r, Cat(), new V(0.01f));
			// A move after an undo changes no stored state; the opened template is the first state.
			Script("keydown LeftControl", "key Z", "wait 2", "keyup LeftControl", At(stage.transform.Find("cat-1")), "click 0", "wait 2");
			Drag(0, 0f, 100f);
			Script("keydown LeftControl", "key Z", "wait 2");
			// After the new move, one undo gives q and the next gives p, the state of the opened
			// template.
			Assert.Equal(q, Cat(), new V(0.01f));
			Script("key Z", "wait 2", "keyup LeftControl");
			Assert.Equal(p, Cat(), new V(0.01f));
		}

		[Fact]
		public void J14ALightIsAddedAndSwitchedOnAndOff()
		{
			Edit();
			Script("ui Canvas/Editing/Button Add Light", "wait 2");
			var light = Props.Single(x => x.prop.mode == Diorama.Prop.Mode.Light);
			Assert.True(light._light.enabled && light._light.gameObject.activeInHierarchy);
			Script(At(light.transform), "click 0", "wait 2");
			Script(At(u => u.buttonToggle), "click 0", "wait 2");
			// The toggle turns off both the live light and the light state stored for the prop.
			Assert.False(light._light.enabled || stage.PropStateForObj(light).lightState.enabled);
			Script("click 0", "wait 2");
			Assert.True(light._light.enabled);
			// switched off, saved to a slot and loaded again (J18), the light stays off
			Script("click 0", "wait 2", "ui Canvas/Editing/Button Save", "ui Canvas/Editing/Save Load/Slots/Slot 1", "ui Canvas/Confirm Dialog/Button Yes", "wait 30",
				"ui Canvas/Confirm Dialog/Button Cancel", "ui Canvas/Editing/Button New", "wait 60",
				"ui Canvas/Editing/Button Load", "wait 30", "ui Canvas/Editing/Save Load/Slots/Slot 1", "ui Canvas/Confirm Dialog/Button Yes", "wait 30");
			Assert.False(Props.Single(x => x.prop.mode == Diorama.Prop.Mode.Light)._light.enabled);
		}

		class V : System.Collections.Generic.IEqualityComparer<Vector3>
		{
			readonly float e;
			public V(float e) { this.e = e; }
			/// <summary>
			/// Two vectors count as equal when they are closer than e.
			/// </summary>
			public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude < e;
			/// <summary>
			/// A constant hash leaves every comparison to Equals, since tolerance equality cannot
			/// be hashed consistently.
			/// </summary>
			public int GetHashCode(Vector3 v) => 0;
		}
	}
}
