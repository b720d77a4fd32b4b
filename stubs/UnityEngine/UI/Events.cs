// Stand-in for the Unity engine: UnityEvent and UnityAction. Listeners added while a scene is built or
// aimed at a prefab's objects count as persistent: Instantiate copies them, re-aimed at the clone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	[Serializable]
	public abstract class UnityEventBase : IInstantiateCopy
	{
		internal List<(Delegate call, bool persistent)> calls = new List<(Delegate, bool)>();
		static readonly object prefabKey = new object();

		internal void Add(Delegate call)
		{
			if (call == null)
				return;
			var target = call.Target as Object;
			var go = target as GameObject ?? (target as Component)?.gameObject;
			// Unity's AddListener always adds a runtime listener that RemoveListener can remove
			// and Instantiate drops; here it counts as persistent while building or when aimed at
			// an object outside the scene.
			calls.Add((call, Host.Building || (go != null && !go.inScene)));
		}

		internal void Remove(Delegate call)
		{
			calls.RemoveAll(c => !c.persistent && c.call.Equals(call));
		}

		internal void Call(params object[] args)
		{
			foreach (var c in calls.ToArray())
			{
				try
				{
					c.call.DynamicInvoke(args);
				}
				catch (System.Reflection.TargetInvocationException e)
				{
					Debug.LogException(e.InnerException);
				}
			}
		}

		/// <summary>Removes the listeners added from code; persistent ones stay, as in Unity.</summary>
		public void RemoveAllListeners()
		{
			calls.RemoveAll(c => !c.persistent);
		}

		object IInstantiateCopy.CopyForInstantiate(Dictionary<object, object> map)
		{
			var copy = (UnityEventBase)MemberwiseClone();
			copy.calls = new List<(Delegate, bool)>();
			bool fromPrefab = false;
			if (map != null)
			{
				if (!map.TryGetValue(prefabKey, out var known))
					map[prefabKey] = known = map.Keys.OfType<GameObject>().Any(g => !g.inScene);
				fromPrefab = (bool)known;
			}
			foreach (var c in calls)
				if (c.persistent || fromPrefab)
					copy.calls.Add((Serializer.CopyDelegate(c.call, map), true));
			return copy;
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call)
		{
			Add(call);
		}

		public void RemoveListener(UnityAction call)
		{
			Remove(call);
		}

		public void Invoke()
		{
			Call();
		}
	}

	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call)
		{
			Add(call);
		}

		public void RemoveListener(UnityAction<T0> call)
		{
			Remove(call);
		}

		public void Invoke(T0 arg0)
		{
			Call(arg0);
		}
	}
}
