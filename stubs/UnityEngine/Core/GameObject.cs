// Stand-in for the Unity engine: GameObject, its components and its active state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public sealed partial class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		Transform m_Transform;
		internal bool activeSelfRaw = true;
		internal bool dontDestroyOnLoad;
		/// <summary>The root of a prefab: it and its children live outside any scene and get no messages.</summary>
		internal bool isPrefabRoot;
		string m_Tag = "Untagged";

		public GameObject(string name) : this(name, false)
		{
		}

		public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
		{
			foreach (var t in components)
				if (t != typeof(Transform) && t != typeof(RectTransform))
					AddComponent(t);
		}

		internal GameObject(string name, bool rectTransform)
		{
			this.name = name;
			m_Transform = rectTransform ? new RectTransform() : new Transform();
			AttachRaw(m_Transform);
			Host.Register(this);
		}

		public Transform transform
		{
			get { return m_Transform; }
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public string tag
		{
			get { return m_Tag; }
			// Any string is accepted as a tag in this stub, unlike Unity, which throws for a tag
			// that is not defined.
			set { m_Tag = value; }
		}

		/// <summary>
		/// Any int is kept here. Unity logs an error for a layer outside 0 to 31.
		/// </summary>
		public int layer { get; set; }

		public bool CompareTag(string tag)
		{
			// A tag that is not defined just gives false in this stub, unlike Unity, which reports
			// an error for it.
			return m_Tag == tag;
		}

		public bool activeSelf
		{
			get { return activeSelfRaw; }
		}

		public bool activeInHierarchy
		{
			get
			{
				if (destroyed || !activeSelfRaw)
					return false;
				var p = m_Transform.parent;
				return p == null || p.gameObject.activeInHierarchy;
			}
		}

		/// <summary>True when the object is part of the running scene (not a prefab, not destroyed).</summary>
		internal bool inScene
		{
			get { return !destroyed && !m_Transform.root.gameObject.isPrefabRoot; }
		}

		public void SetActive(bool value)
		{
			if (value == activeSelfRaw)
				return;
			Host.ChangeActivation(this, () => activeSelfRaw = value);
		}

		internal void AttachRaw(Component c)
		{
			c.m_GameObject = this;
			components.Add(c);
		}

		internal void ReplaceTransform(Transform t)
		{
			var old = m_Transform;
			t.m_GameObject = this;
			t.CopyLocalFrom(old);
			t.TakeHierarchyFrom(old);
			components[components.IndexOf(old)] = t;
			m_Transform = t;
			old.destroyed = true;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			if (componentType == typeof(RectTransform))
			{
				if (!(m_Transform is RectTransform))
					ReplaceTransform(new RectTransform());
				return m_Transform;
			}
			foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var required in new[] { r.m_Type0, r.m_Type1 })
					if (required != null && GetComponent(required) == null && !required.IsAbstract)
						AddComponent(required);
			var c = (Component)Activator.CreateInstance(componentType, true);
			if (componentType.Assembly != typeof(Object).Assembly)
				Serializer.InitSerializedFields(c);
			AttachRaw(c);
			Host.ComponentAdded(c);
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (var c in components)
				if (c is T t && !c.destroyed)
					return t;
			return default(T);
		}

		public Component GetComponent(Type type)
		{
			foreach (var c in components)
				if (type.IsInstanceOfType(c) && !c.destroyed)
					return c;
			return null;
		}

		public T[] GetComponents<T>()
		{
			return components.Where(c => !c.destroyed).OfType<T>().ToArray();
		}

		public T GetComponentInChildren<T>()
		{
			return GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var found = new List<T>();
			CollectInChildren(this, includeInactive, found);
			return found.ToArray();
		}

		static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
		{
			if (!includeInactive && !go.activeInHierarchy)
				return;
			found.AddRange(go.GetComponents<T>());
			foreach (var child in go.transform.children.ToArray())
				CollectInChildren(child.gameObject, includeInactive, found);
		}

		public T GetComponentInParent<T>()
		{
			return GetComponentInParent<T>(false);
		}

		public T GetComponentInParent<T>(bool includeInactive)
		{
			return GetComponentsInParent<T>(includeInactive).FirstOrDefault();
		}

		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			for (var t = m_Transform; t != null; t = t.parent)
				if (includeInactive || t.gameObject.activeInHierarchy)
					found.AddRange(t.gameObject.GetComponents<T>());
			return found.ToArray();
		}

		public static GameObject FindGameObjectWithTag(string tag)
		{
			return FindGameObjectsWithTag(tag).FirstOrDefault();
		}

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			// A tag that is not defined matches nothing and gives an empty array in this stub,
			// unlike Unity, which throws.
			return Host.SceneObjects().Where(g => g.activeInHierarchy && g.m_Tag == tag).ToArray();
		}

		internal override void DestroyNow()
		{
			if (destroyed)
				return;
			Host.DestroyGameObject(this);
		}
	}
}
