// Stand-in for the Unity engine: Input, fed by the input script's mouse, down, up, click, scroll,
// key, keydown and keyup commands. A press counts as "down" for the one frame after it was applied.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>
	/// State here changes only through the script commands below, never from a device; down and up
	/// flags last until EndFrame, and held buttons and keys last until they are released or Reset
	/// runs.
	/// </summary>
	public class Input
	{
		static readonly bool[] held = new bool[7];
		static readonly bool[] down = new bool[7];
		static readonly bool[] up = new bool[7];
		static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
		static Vector2 scroll;

		public static Vector3 mousePosition { get; internal set; }

		public static string inputString { get; internal set; } = "";

		public static bool GetMouseButton(int button)
		{
			return held[button];
		}

		public static bool GetMouseButtonDown(int button)
		{
			return down[button];
		}

		public static bool GetMouseButtonUp(int button)
		{
			return up[button];
		}

		public static bool GetKey(KeyCode key)
		{
			return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? held[key - KeyCode.Mouse0] : keysHeld.Contains(key);
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? down[key - KeyCode.Mouse0] : keysDown.Contains(key);
		}

		public static float GetAxis(string axisName)
		{
			// Horizontal and Vertical give only -1, 0 or 1 with no smoothing, as Unity's
			// GetAxisRaw would, rather than the ramping values of Unity's GetAxis; any other name
			// except the scroll wheel gives 0, where Unity throws for an axis that is not set up.
			switch (axisName)
			{
				case "Mouse ScrollWheel":
					return scroll.y * 0.1f;
				case "Horizontal":
					return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f);
				case "Vertical":
					return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f);
				default:
					return 0f;
			}
		}

		internal static KeyCode ParseKey(string name)
		{
			if (Enum.TryParse(name.Trim(), true, out KeyCode k))
				return k;
			var n = name.Trim().ToLowerInvariant();
			switch (n)
			{
				case "ctrl":
				case "control":
					return KeyCode.LeftControl;
				case "shift":
					return KeyCode.LeftShift;
				case "alt":
					return KeyCode.LeftAlt;
				case "enter":
					return KeyCode.Return;
				case "esc":
					return KeyCode.Escape;
			}
			throw new ArgumentException("unknown key " + name);
		}

		internal static void Press(int button)
		{
			held[button] = true;
			down[button] = true;
		}

		internal static void Release(int button)
		{
			held[button] = false;
			up[button] = true;
		}

		internal static void PressKey(KeyCode key)
		{
			keysHeld.Add(key);
			keysDown.Add(key);
		}

		internal static void ReleaseKey(KeyCode key)
		{
			keysHeld.Remove(key);
			keysUp.Add(key);
		}

		internal static void EndFrame()
		{
			Array.Clear(down, 0, down.Length);
			Array.Clear(up, 0, up.Length);
			keysDown.Clear();
			keysUp.Clear();
			scroll = Vector2.zero;
			inputString = "";
		}

		internal static void Reset()
		{
			EndFrame();
			Array.Clear(held, 0, held.Length);
			keysHeld.Clear();
			mousePosition = Vector3.zero;
		}

		static int Button(string s)
		{
			return int.Parse(s.Trim(), CultureInfo.InvariantCulture);
		}

		static float F(string s)
		{
			return float.Parse(s, CultureInfo.InvariantCulture);
		}

		[InputCommand("mouse")]
		static void MouseCommand(string args)
		{
			var p = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			mousePosition = new Vector3(F(p[0]), F(p[1]), 0f);
		}

		[InputCommand("down")]
		static void DownCommand(string args)
		{
			Press(Button(args));
		}

		[InputCommand("up")]
		static void UpCommand(string args)
		{
			Release(Button(args));
		}

		/// <summary>click B [X Y]: the pointer moves there, the button goes down for one frame and comes up before the next.</summary>
		[InputCommand("click")]
		static void ClickCommand(string args)
		{
			var p = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (p.Length >= 3)
				mousePosition = new Vector3(F(p[1]), F(p[2]), 0f);
			int b = Button(p[0]);
			Press(b);
			Host.Frame();
			Release(b);
		}

		[InputCommand("scroll")]
		static void ScrollCommand(string args)
		{
			scroll = new Vector2(0f, F(args));
		}

		/// <summary>key K: the key goes down for one frame and comes up before the next.</summary>
		[InputCommand("key")]
		static void KeyCommand(string args)
		{
			var k = ParseKey(args);
			PressKey(k);
			Host.Frame();
			ReleaseKey(k);
		}

		[InputCommand("keydown")]
		static void KeyDownCommand(string args)
		{
			PressKey(ParseKey(args));
		}

		[InputCommand("keyup")]
		static void KeyUpCommand(string args)
		{
			ReleaseKey(ParseKey(args));
		}
	}
}
