// Stand-in for the Unity engine: the player loop. It owns the scene's objects, sends the messages in
// Unity's order, runs coroutines and Invoke, loads the scenes the host registers by name, and reads
// the input script that drives the program (one command a line, each applied before the next frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
	/// <summary>A method that handles an input-script command of this name; it takes the rest of the line.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	internal sealed class InputCommandAttribute : Attribute
	{
		public readonly string name;

		public InputCommandAttribute(string name)
		{
			this.name = name;
		}
	}

	public static partial class Host
	{
		internal class Invocation
		{
			public MonoBehaviour owner;
			public string method;
			public float due;
			public float repeat;
		}

		static readonly List<GameObject> roots = new List<GameObject>();
		static readonly List<GameObject> prefabRoots = new List<GameObject>();
		internal static readonly List<ScriptableObject> scriptableObjects = new List<ScriptableObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<Invocation> invokes = new List<Invocation>();
		internal static readonly List<Object> pendingDestroy = new List<Object>();
		static readonly List<(Object obj, float time)> delayedDestroy = new List<(Object, float)>();
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
		static readonly Dictionary<string, Queue<string>> queued = new Dictionary<string, Queue<string>>();
		static Dictionary<string, Action<string>> commands;
		static string pendingScene;
		static int deferMessages;
		internal static bool quitRequested;

		/// <summary>Raised each frame before Update: input modules, mouse messages, plug-ins that poll the input script.</summary>
		internal static event Action PreUpdate;
		/// <summary>Raised each frame after LateUpdate, where Unity renders.</summary>
		internal static event Action Render;
		/// <summary>Raised when the host is reset (tests), so stand-ins drop their state.</summary>
		internal static event Action Resetting;

		/// <summary>The name of the scene loaded last.</summary>
		public static string ActiveScene { get; private set; } = "";

		/// <summary>False: every frame lasts exactly 1/targetFrameRate of game time and nothing sleeps (tests).</summary>
		public static bool RealTime { get; set; } = true;

		/// <summary>Where the output of the program goes (the dump and the log); standard output by default.</summary>
		public static TextWriter Output { get; set; } = Console.Out;

		/// <summary>Registers a scene: its builder creates the scene's objects in code, as the scene file would.</summary>
		public static void RegisterScene(string name, Action build)
		{
			scenes[name] = build;
		}

		internal static void LoadScene(string name)
		{
			if (!scenes.ContainsKey(name))
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
				return;
			}
			pendingScene = name;
		}

		/// <summary>Loads a registered scene now, as the player does with its first scene.</summary>
		public static void LoadSceneNow(string name)
		{
			pendingScene = null;
			foreach (var go in roots.ToArray())
				if (!go.dontDestroyOnLoad)
					go.DestroyNow();
			ActiveScene = name;
			Build(scenes[name]);
		}

		/// <summary>Runs build with messages held back, then sends Awake and OnEnable to what it made, as a scene load does.</summary>
		public static void Build(Action build)
		{
			var before = new HashSet<GameObject>(roots);
			deferMessages++;
			try
			{
				build();
			}
			finally
			{
				deferMessages--;
			}
			foreach (var go in roots.ToArray())
				if (!before.Contains(go))
					SendCreationMessages(go);
		}

		/// <summary>Makes an object outside any scene, a prefab: it and its children get no messages until instantiated.</summary>
		public static GameObject CreatePrefab(string name, bool rectTransform = false)
		{
			var go = new GameObject(name, rectTransform);
			go.isPrefabRoot = true;
			roots.Remove(go);
			prefabRoots.Add(go);
			return go;
		}

		/// <summary>Lines a stand-in takes from the input script (pick, drop, say): queued until it asks.</summary>
		internal static string TakeQueued(string command)
		{
			return queued.TryGetValue(command, out var q) && q.Count > 0 ? q.Dequeue() : null;
		}

		internal static void Register(GameObject go)
		{
			roots.Add(go);
		}

		internal static void RootChanged(GameObject go, bool wasRoot, bool isRoot)
		{
			if (wasRoot && !isRoot)
			{
				roots.Remove(go);
				prefabRoots.Remove(go);
			}
			else if (!wasRoot && isRoot && !go.destroyed)
			{
				(go.isPrefabRoot ? prefabRoots : roots).Add(go);
			}
		}

		/// <summary>Every object of the scene, roots in order, each followed by its children.</summary>
		internal static IEnumerable<GameObject> SceneObjects()
		{
			foreach (var r in roots.ToArray())
				foreach (var go in Subtree(r))
					yield return go;
		}

		/// <summary>Every live object, prefabs included (Resources.FindObjectsOfTypeAll).</summary>
		internal static IEnumerable<GameObject> AllObjects()
		{
			return SceneObjects().Concat(prefabRoots.ToArray().SelectMany(Subtree));
		}

		internal static List<GameObject> Subtree(GameObject root)
		{
			var list = new List<GameObject>();
			void Walk(Transform t)
			{
				list.Add(t.gameObject);
				foreach (var c in t.children.ToArray())
					Walk(c);
			}
			Walk(root.transform);
			return list;
		}

		internal static string PathOf(GameObject go)
		{
			var parts = new List<string>();
			for (var t = go.transform; t != null; t = t.parent)
				parts.Insert(0, t.gameObject.name);
			return string.Join("/", parts);
		}

		/// <summary>The object at a hierarchy path ("Canvas/Panel/Button"), active ones first.</summary>
		public static GameObject FindPath(string path)
		{
			path = path.Trim().TrimStart('/');
			var all = SceneObjects().Where(g => PathOf(g) == path).ToList();
			return all.FirstOrDefault(g => g.activeInHierarchy) ?? all.FirstOrDefault();
		}

		static bool MessagesAllowed(GameObject go)
		{
			return deferMessages == 0 && go != null && go.inScene;
		}

		internal static void ComponentAdded(Component c)
		{
			if (MessagesAllowed(c.gameObject) && c.gameObject.activeInHierarchy)
				Activate(c);
		}

		internal static void SendCreationMessages(GameObject root)
		{
			if (!MessagesAllowed(root))
				return;
			foreach (var go in Subtree(root))
				if (go.activeInHierarchy)
					foreach (var c in go.components.ToArray())
						if (go.activeInHierarchy)
							Activate(c);
		}

		/// <summary>Applies a change that may activate or deactivate a part of the hierarchy, with the messages that follow.</summary>
		internal static void ChangeActivation(GameObject root, Action change)
		{
			var subtree = Subtree(root);
			var wasActive = subtree.Select(g => g.activeInHierarchy).ToArray();
			change();
			if (!MessagesAllowed(root))
				return;
			for (int i = 0; i < subtree.Count; i++)
			{
				var go = subtree[i];
				bool now = go.activeInHierarchy;
				if (now && !wasActive[i])
				{
					foreach (var c in go.components.ToArray())
						if (go.activeInHierarchy)
							Activate(c);
				}
				else if (!now && wasActive[i])
				{
					foreach (var c in go.components.ToArray())
						Deactivate(c);
				}
			}
		}

		static void Activate(Component c)
		{
			if (c.destroyed)
				return;
			if (!c.awoken)
			{
				c.awoken = true;
				if (c is MonoBehaviour mb)
				{
					behaviours.Add(mb);
					Send(mb, "Awake");
				}
			}
			if (c is Behaviour b && b.enabledRaw && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy)
			{
				b.enabledCalled = true;
				Send(b, "OnEnable");
				if (b is MonoBehaviour m && !m.started && !pendingStart.Contains(m))
					pendingStart.Add(m);
			}
		}

		static void Deactivate(Component c)
		{
			if (c is Behaviour b && b.enabledCalled)
			{
				b.enabledCalled = false;
				Send(b, "OnDisable");
			}
			if (c is MonoBehaviour mb)
				foreach (var co in coroutines.Where(co => co.owner == mb).ToList())
					co.Stop();
		}

		internal static void EnabledChanged(Behaviour b)
		{
			if (!MessagesAllowed(b.gameObject) || !b.gameObject.activeInHierarchy)
				return;
			if (b.enabledRaw)
				Activate(b);
			else if (b.enabledCalled)
			{
				b.enabledCalled = false;
				Send(b, "OnDisable");
			}
		}

		internal static void DestroyGameObject(GameObject go)
		{
			var subtree = Subtree(go);
			if (MessagesAllowed(go))
				foreach (var g in subtree)
					foreach (var c in g.components.ToArray())
						Deactivate(c);
			foreach (var g in subtree)
			{
				foreach (var c in g.components.ToArray())
					FinishComponent(c);
				g.destroyed = true;
			}
			go.transform.SetParentRaw(null);
			roots.Remove(go);
			prefabRoots.Remove(go);
		}

		internal static void DestroyComponent(Component c)
		{
			if (MessagesAllowed(c.gameObject))
				Deactivate(c);
			FinishComponent(c);
			c.gameObject.components.Remove(c);
		}

		static void FinishComponent(Component c)
		{
			if (c.destroyed)
				return;
			if (c is MonoBehaviour mb)
			{
				if (mb.awoken)
					Send(mb, "OnDestroy");
				behaviours.Remove(mb);
				pendingStart.Remove(mb);
				foreach (var co in coroutines.Where(co => co.owner == mb).ToList())
					co.Stop();
				invokes.RemoveAll(i => i.owner == mb);
			}
			c.destroyed = true;
		}

		internal static void DestroyLater(Object obj, float time)
		{
			delayedDestroy.Add((obj, time));
		}

		/// <summary>Sends a message (Awake, Update, OnMouseDown...) to a script if it has the method; an exception is logged as Unity does.</summary>
		internal static object Send(object target, string message, params object[] args)
		{
			var m = FindMessage(target.GetType(), message, args.Length);
			if (m == null)
				return null;
			try
			{
				var result = m.Invoke(target, args.Length == 0 ? null : args);
				if (result is IEnumerator routine && target is MonoBehaviour mb && message == "Start")
					mb.StartCoroutine(routine);
				return result;
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return null;
			}
		}

		static MethodInfo FindMessage(Type type, string message, int argCount)
		{
			lock (messageCache)
			{
				if (messageCache.TryGetValue((type, message), out var cached))
					return cached;
				MethodInfo found = null;
				for (var t = type; t != null && found == null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
					found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(m => m.Name == message && m.GetParameters().Length == argCount);
				messageCache[(type, message)] = found;
				return found;
			}
		}

		/// <summary>One frame of the player loop.</summary>
		public static void Frame()
		{
			Time.BeginFrame(RealTime);
			if (pendingScene != null)
				LoadSceneNow(pendingScene);
			foreach (var d in delayedDestroy.Where(d => Time.time >= d.time).ToList())
			{
				delayedDestroy.Remove(d);
				Object.Destroy(d.obj);
			}
			RunStarts();
			PreUpdate?.Invoke();
			foreach (var mb in behaviours.ToArray())
				if (mb.started && !mb.destroyed && mb.isActiveAndEnabled)
					Send(mb, "Update");
			RunInvokes();
			RunCoroutines(false);
			RunStarts();
			foreach (var mb in behaviours.ToArray())
				if (mb.started && !mb.destroyed && mb.isActiveAndEnabled)
					Send(mb, "LateUpdate");
			Render?.Invoke();
			RunCoroutines(true);
			DestroyPending();
			Input.EndFrame();
		}

		static void RunStarts()
		{
			while (pendingStart.Count > 0)
			{
				var batch = pendingStart.ToArray();
				pendingStart.Clear();
				foreach (var mb in batch)
				{
					if (mb.started || mb.destroyed || !mb.isActiveAndEnabled)
						continue;
					mb.started = true;
					Send(mb, "Start");
				}
			}
		}

		static void RunInvokes()
		{
			foreach (var i in invokes.Where(i => Time.time >= i.due).ToList())
			{
				if (i.repeat >= 0f)
					i.due += Math.Max(i.repeat, 0.0001f);
				else
					invokes.Remove(i);
				if (!i.owner.destroyed && i.owner.gameObject.activeInHierarchy)
					Send(i.owner, i.method);
			}
		}

		static void RunCoroutines(bool endOfFrame)
		{
			foreach (var c in coroutines.ToArray())
				if (c.Ready(endOfFrame))
					c.Step();
			coroutines.RemoveAll(c => c.done);
		}

		static void DestroyPending()
		{
			while (pendingDestroy.Count > 0)
			{
				var batch = pendingDestroy.ToArray();
				pendingDestroy.Clear();
				foreach (var o in batch)
					o.DestroyNow();
			}
		}

		/// <summary>Runs frames until the condition holds or maxFrames have run; true when it held.</summary>
		public static bool RunUntil(Func<bool> condition, int maxFrames = 600)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (condition())
					return true;
				Frame();
			}
			return condition();
		}

		/// <summary>Runs frames n times.</summary>
		public static void Frames(int n)
		{
			for (int i = 0; i < n && !quitRequested; i++)
				Frame();
		}

		/// <summary>Runs frames until Application.Quit (no input script: in real time).</summary>
		public static void Run()
		{
			while (!quitRequested)
				Frame();
			Quit();
		}

		/// <summary>Applies one line of the input script.</summary>
		public static void Execute(string line)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				return;
			int space = line.IndexOf(' ');
			var name = space < 0 ? line : line.Substring(0, space);
			var args = space < 0 ? "" : line.Substring(space + 1).Trim();
			if (commands == null)
			{
				commands = new Dictionary<string, Action<string>>();
				foreach (var t in typeof(Host).Assembly.GetTypes())
					foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
						foreach (InputCommandAttribute a in m.GetCustomAttributes(typeof(InputCommandAttribute), false))
							commands[a.name] = (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), m);
			}
			if (commands.TryGetValue(name, out var handler))
			{
				handler(args);
				return;
			}
			if (!queued.TryGetValue(name, out var q))
				queued[name] = q = new Queue<string>();
			q.Enqueue(args);
		}

		[InputCommand("wait")]
		static void Wait(string args)
		{
			Frames(args.Length == 0 ? 1 : int.Parse(args, CultureInfo.InvariantCulture));
		}

		[InputCommand("quit")]
		static void QuitCommand(string args)
		{
			Application.Quit();
		}

		[InputCommand("dump")]
		static void DumpCommand(string args)
		{
			Output.Write(Dump(args.Length == 0 ? null : args));
			Output.Flush();
		}

		/// <summary>The active hierarchy (or the part at path): names, components, what they show, world and screen positions.</summary>
		public static string Dump(string path = null)
		{
			var sb = new StringBuilder();
			sb.AppendLine("== dump frame " + Time.frameCount + " scene " + ActiveScene + (path != null ? " path " + path : ""));
			IEnumerable<GameObject> tops = roots.ToArray();
			if (path != null)
			{
				var at = FindPath(path);
				tops = at == null ? Enumerable.Empty<GameObject>() : new[] { at };
				if (at == null)
					sb.AppendLine("(no object at " + path + ")");
			}
			foreach (var r in tops)
				DumpObject(r, 0, sb);
			sb.AppendLine("== end");
			return sb.ToString();
		}

		static void DumpObject(GameObject go, int depth, StringBuilder sb)
		{
			if (!go.activeInHierarchy)
				return;
			var indent = new string(' ', depth * 2);
			var p = go.transform.position;
			sb.Append(indent).Append(go.name).Append(string.Format(CultureInfo.InvariantCulture, " pos=({0:0.###},{1:0.###},{2:0.###})", p.x, p.y, p.z));
			var screen = ScreenPositionOf(go.transform);
			if (screen != null)
				sb.Append(" screen=").Append(screen);
			sb.AppendLine();
			foreach (var c in go.components)
			{
				if (c is Transform && !(c is RectTransform))
					continue;
				var info = c.DumpInfo();
				var off = c is Behaviour b && !b.enabled ? " (disabled)" : "";
				sb.Append(indent).Append("  [").Append(c.GetType().Name).Append(']').Append(off);
				if (!string.IsNullOrEmpty(info))
					sb.Append(' ').Append(info);
				sb.AppendLine();
			}
			foreach (var child in go.transform.children.ToArray())
				DumpObject(child.gameObject, depth + 1, sb);
		}

		/// <summary>Where an object stands on the screen, for the dump; set by the camera and UI parts of the engine.</summary>
		internal static Func<Transform, string> ScreenPositionOf = t => null;

		static bool quitSent;

		internal static void Quit()
		{
			quitRequested = true;
			if (quitSent)
				return;
			quitSent = true;
			foreach (var mb in behaviours.ToArray())
				if (!mb.destroyed)
					Send(mb, "OnApplicationQuit");
			PlayerPrefs.Save();
		}

		/// <summary>Drops every object, coroutine and queued line and starts time anew (tests run one after another in one process).</summary>
		public static void Reset()
		{
			deferMessages = 0;
			foreach (var go in roots.ToArray())
				go.DestroyNow();
			foreach (var go in prefabRoots.ToArray())
				go.DestroyNow();
			foreach (var so in scriptableObjects.ToArray())
				so.destroyed = true;
			roots.Clear();
			prefabRoots.Clear();
			scriptableObjects.Clear();
			behaviours.Clear();
			pendingStart.Clear();
			coroutines.Clear();
			invokes.Clear();
			pendingDestroy.Clear();
			delayedDestroy.Clear();
			scenes.Clear();
			queued.Clear();
			pendingScene = null;
			ActiveScene = "";
			quitRequested = false;
			quitSent = false;
			Time.Reset();
			Input.Reset();
			PlayerPrefs.Reload();
			Resetting?.Invoke();
		}
	}
}
