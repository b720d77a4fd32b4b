// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (coroutines, Invoke) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public partial class Component : Object
	{
		internal GameObject m_GameObject;
		/// <summary>Awake has run (or, for engine components, the object was brought into the scene).</summary>
		internal bool awoken;

		public GameObject gameObject
		{
			get { return m_GameObject; }
		}

		public Transform transform
		{
			get { return m_GameObject?.transform; }
		}

		public string tag
		{
			get { return m_GameObject.tag; }
			// Any string is stored, because the GameObject stub keeps the tag without a check;
			// Unity throws when the tag is not defined in the tag manager.
			set { m_GameObject.tag = value; }
		}

		public bool CompareTag(string tag)
		{
			return m_GameObject.CompareTag(tag);
		}

		public T GetComponent<T>()
		{
			return m_GameObject.GetComponent<T>();
		}

		public T[] GetComponents<T>()
		{
			return m_GameObject.GetComponents<T>();
		}

		public T GetComponentInChildren<T>()
		{
			return m_GameObject.GetComponentInChildren<T>();
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return m_GameObject.GetComponentInChildren<T>(includeInactive);
		}

		public T[] GetComponentsInChildren<T>()
		{
			return m_GameObject.GetComponentsInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return m_GameObject.GetComponentsInChildren<T>(includeInactive);
		}

		public T GetComponentInParent<T>()
		{
			return m_GameObject.GetComponentInParent<T>();
		}

		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			return m_GameObject.GetComponentsInParent<T>(includeInactive);
		}

		/// <summary>Copies the data of the component it is cloned from (Instantiate). Scripts copy their serialized fields; engine components all their state.</summary>
		internal virtual void CopyFrom(Component source, Dictionary<object, object> map)
		{
			var type = GetType();
			if (type.Assembly == typeof(Object).Assembly)
			{
				var stopAt = this is MonoBehaviour ? typeof(MonoBehaviour) : this is Behaviour ? typeof(Behaviour) : typeof(Component);
				foreach (var f in Serializer.AllInstanceFields(type, stopAt))
					f.SetValue(this, Serializer.CopyValue(f.GetValue(source), map));
			}
			else
			{
				foreach (var f in Serializer.SerializedFields(type))
					f.SetValue(this, Serializer.CopyValue(f.GetValue(source), map));
			}
		}

		/// <summary>One line of what this component shows, for the input script's dump; null for nothing.</summary>
		internal virtual string DumpInfo()
		{
			return null;
		}

		internal override void DestroyNow()
		{
			if (destroyed)
				return;
			if (this is Transform)
				throw new InvalidOperationException("Destroying the transform component is not permitted. Destroy the GameObject instead.");
			Host.DestroyComponent(this);
		}
	}

	public partial class Behaviour : Component
	{
		internal bool enabledRaw = true;
		/// <summary>OnEnable has run and OnDisable not since.</summary>
		internal bool enabledCalled;

		public bool enabled
		{
			get { return enabledRaw; }
			set
			{
				if (value == enabledRaw)
					return;
				enabledRaw = value;
				Host.EnabledChanged(this);
			}
		}

		public bool isActiveAndEnabled
		{
			get { return enabledRaw && m_GameObject != null && m_GameObject.activeInHierarchy; }
		}
	}

	public partial class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
				throw new NullReferenceException("routine is null");
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var c = new Coroutine(this, routine);
			Host.coroutines.Add(c);
			c.Step();
			return c;
		}

		public void StopCoroutine(Coroutine routine)
		{
			routine?.Stop();
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (var c in Host.coroutines.Where(c => c.owner == this && c.routine == routine).ToList())
				c.Stop();
		}

		public void StopAllCoroutines()
		{
			foreach (var c in Host.coroutines.Where(c => c.owner == this).ToList())
				c.Stop();
		}

		public void Invoke(string methodName, float time)
		{
			Host.invokes.Add(new Host.Invocation { owner = this, method = methodName, due = Time.time + time, repeat = -1 });
		}
	}

	public partial class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			return (T)CreateInstance(typeof(T));
		}

		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			Host.scriptableObjects.Add(so);
			Host.Send(so, "Awake");
			Host.Send(so, "OnEnable");
			return so;
		}

		internal override void DestroyNow()
		{
			if (destroyed)
				return;
			Host.Send(this, "OnDisable");
			Host.Send(this, "OnDestroy");
			destroyed = true;
			Host.scriptableObjects.Remove(this);
		}
	}
}
