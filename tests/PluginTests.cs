/*
 * Builds small scenes in the test host and steps them frame by frame with Script waits, checking
 * the timing and end states of popups, chained Doodle animations, opposite-end respawning, worm
 * spawning, a fading panel and a menu opener. Objects are made inside Host.Build, and its lambdas
 * pass references back through captured locals for the asserts. Near and Shown are the shared
 * checks: Near compares vectors within a small distance, and Shown samples a renderer's main
 * texture every frame and returns the sequence of frame names.
 */
using System.Collections.Generic;
using System.Linq;
using DoodleStudio95;
using Diorama;
using DoodleStudio95Examples;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>The scripts built on the plug-in stand-ins: tweened popups and menus, Doodle animations.</summary>
	public class PluginTests : EngineTest
	{
		/// <summary>
		/// Compares by distance under 1e-3 instead of exact equality, because tweened and wrapped
		/// positions end with float error; the message carries both vectors.
		/// </summary>
		static void Near(Vector3 expected, Vector3 actual)
		{
			Assert.True(Vector3.Distance(expected, actual) < 1e-3f, "expected " + expected + " got " + actual);
		}

		/// <summary>A popup whose one item opens at (0,1,0) and closes shrunk to nothing at (0,-1,0).</summary>
		static PopupAnimator Popup(string name, Transform parent, out Transform item)
		{
			// The root keeps local values under its parent (worldPositionStays false), so a null
			// parent leaves it at the scene root.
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
			// Two frames after building, the item's scale is already near zero, so the closed
			// state is in place before Show is called.
			Host.Build(() => popup = Popup("Popup", null, out item));
			Script("wait 2");
			Near(Vector3.zero, item.localScale);

			// Show activates the item at once; the tween must still be running after 10 frames and
			// must finish within 120.
			popup.Show();
			Assert.True(item.gameObject.activeSelf);
			Script("wait 10");
			Assert.True(popup.IsTweening);
			Assert.True(Host.RunUntil(() => !popup.IsTweening, 120));
			// the X scale runs 1.2 times as long as the others
			Script("wait 30");
			Near(new Vector3(0, 1, 0), item.localPosition);
			Near(Vector3.one, item.localScale);
			Assert.Equal(30f, item.localEulerAngles.z, 2);
			Assert.True(item.gameObject.activeSelf);

			// Hide keeps the item active for at least 5 frames and deactivates it within 60, and
			// the scale is checked 30 frames after that.
			popup.Hide();
			Script("wait 5");
			Assert.True(item.gameObject.activeSelf);
			Assert.True(Host.RunUntil(() => !item.gameObject.activeSelf, 60));
			Near(new Vector3(0, -1, 0), item.localPosition);
			Script("wait 30");
			Near(Vector3.zero, item.localScale);
		}
	
		static DoodleAnimationFile Doodle(string name, int frames)
		{
			// Each frame is a 1×1 texture named by prefix and index (A0, A1, ...), which is all
			// Shown reads; at 10 frames per second, 2 frames last 0.2 s and 3 frames last 0.3 s.
			var file = ScriptableObject.CreateInstance<DoodleAnimationFile>();
			file.framesPerSecond = 10;
			for (int i = 0; i < frames; i++)
				file.frames.Add(new Texture2D(1, 1) { name = name + i });
			return file;
		}

		/// <summary>The frames the renderer shows over n frames, each change once.</summary>
		static string Shown(Renderer renderer, int n)
		{
			var seen = new List<string>();
			var block = new MaterialPropertyBlock();
			for (int i = 0; i < n; i++)
			{
				Host.Frame();
				renderer.GetPropertyBlock(block);
				var name = block.GetTexture("_MainTex")?.name;
				// Null textures are skipped, and a name is added only when it differs from the
				// last one. A frame held for many engine frames therefore counts once, while a
				// replay after other frames is recorded again, as in "A0 A1 B0 B1 B2 A0".
				if (name != null && (seen.Count == 0 || seen[seen.Count - 1] != name))
					seen.Add(name);
			}
			return string.Join(" ", seen);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ChainAnimationsPlaysEachInTurn(bool loop)
		{
			Renderer renderer = null;
			Host.Build(() =>
			{
				var go = new GameObject("Doodle");
				renderer = go.AddComponent<MeshRenderer>();
				var chain = go.AddComponent<ChainAnimations>();
				chain.m_Loop = loop;
				chain.m_Animations = new[] { Doodle("A", 2), Doodle("B", 3) };
			});
			// one run of A and B takes 0.5 s
			var shown = Shown(renderer, 80);
			// With looping, A must appear again after B's full run; without it, A1 must not appear
			// after B starts, and the sequence must end on B0.
			var b = shown.IndexOf("B0 B1 B2");
			Assert.True(shown.StartsWith("A0 A1") && b > 0, shown);
			if (loop)
				Assert.Contains("A0 A1", shown.Substring(b));
			else
			{
				Assert.DoesNotContain("A1", shown.Substring(b));
				Assert.EndsWith("B0", shown);
			}
		}
	
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void RespawnOnOppositeEndMirrorsTheTarget(bool rigidbody)
		{
			Transform target = null;
			GameObject area = null;
			Host.Build(() =>
			{
				target = new GameObject("Target").transform;
				target.gameObject.AddComponent<BoxCollider>();
				if (rigidbody)
					target.gameObject.AddComponent<Rigidbody>();
				area = new GameObject("Area");
				area.transform.localScale = new Vector3(10, 10, 10);
				area.AddComponent<RespawnOnOppositeEnd>().target = target;
			});
			Script("wait 2");
			target.position = new Vector3(3, 2, 0);
			Script("wait 2");
			Near(new Vector3(3, 2, 0), target.position);
			// At scale 10 a unit box reaches ±5, so (6,2,-7) lies outside on x and z. Each crossed
			// coordinate is negated and scaled by 0.99 (6 → -5.94, -7 → 6.93), and y stays 2.
			target.position = new Vector3(6, 2, -7);
			Script("wait 1");
			Near(new Vector3(-5.94f, 2, 6.93f), target.position);
			// a box twice as wide wraps at its own faces
			area.GetComponent<BoxCollider>().size = new Vector3(2, 1, 1);
			target.position = new Vector3(6, 2, 0);
			Script("wait 2");
			Near(new Vector3(6, 2, 0), target.position);
			// With x size 2 the x faces are at ±10, so 6 stays where it is and 11 wraps to -10.89,
			// again -0.99 times the crossed coordinate.
			target.position = new Vector3(11, 2, 0);
			Script("wait 1");
			Near(new Vector3(-10.89f, 2, 0), target.position);
		}

		[Fact]
		public void WormAreaSpawnsInsideTheBox()
		{
			Host.Build(() =>
			{
				var area = new GameObject("Area");
				area.transform.position = new Vector3(100, 0, 0);
				area.transform.localScale = new Vector3(4, 2, 4);
				area.AddComponent<WormArea>().wormPrefab = Host.CreatePrefab("Worm");
			});
			// the first wait is 5 to 9 seconds
			Script("wait 290");
			// A scale of (4,2,4) around (100,0,0) gives the ranges checked below; there is no
			// clone after 290 frames, and one must appear within the next 300.
			Assert.Null(Host.FindPath("Worm(Clone)"));
			Assert.True(Host.RunUntil(() => Host.FindPath("Worm(Clone)") != null, 300));
			var p = Host.FindPath("Worm(Clone)").transform.position;
			Assert.InRange(p.x, 98f, 102f);
			Assert.InRange(p.y, -1f, 1f);
			Assert.InRange(p.z, -2f, 2f);
		}

		[Fact]
		public void AnimActiveFadesOutToInactive()
		{
			AnimActive anim = null;
			CanvasGroup group = null;
			Host.Build(() =>
			{
				var go = new GameObject("Panel");
				group = go.AddComponent<CanvasGroup>();
				anim = go.AddComponent<AnimActive>();
			});
			Script("wait 30");
			Assert.Equal(1f, group.alpha, 3);
			// The object stays active with alpha partway down after 9 frames, and reaches alpha 0
			// and inactive by frame 21.
			anim.FadeOutAndSetInactive();
			Script("wait 9");
			Assert.InRange(group.alpha, 0.2f, 0.8f);
			Assert.True(anim.gameObject.activeSelf);
			Script("wait 12");
			Assert.Equal(0f, group.alpha, 3);
			Assert.False(anim.gameObject.activeSelf);
		}

		[Fact]
		public void OpenMenuOpensAndClosesOnRightClick()
		{
			GameObject menu = null;
			PopupAnimator popup = null;
			Transform item = null;
			Host.Build(() =>
			{
				menu = new GameObject("Menu");
				// laid out open; opening the inactive menu still plays its popups' show from closed
				popup = Popup("Popup", menu.transform, out item);
				popup.startClosed = false;
				popup.stateOpen[0].Apply();
				new GameObject("Opener").AddComponent<OpenMenu>().menu = menu;
			});
			Script("wait 2");
			// The opener has deactivated the menu within 2 frames although it was built active;
			// the script's click 1 then activates it and starts the popup's show.
			Assert.False(menu.activeSelf);
			Script("click 1", "wait 2");
			Assert.True(menu.activeSelf);
			Assert.True(popup.IsTweening);
			Assert.True(item.localScale.y < 0.9f);
			Assert.True(Host.RunUntil(() => !popup.IsTweening, 120));
			Near(new Vector3(0, 1, 0), item.localPosition);
			// closing waits for the popup's hide
			Script("click 1", "wait 2");
			Assert.True(menu.activeSelf);
			Assert.True(Host.RunUntil(() => !menu.activeSelf, 60));
		}
	}
}
