// Stand-in for the Unity engine: Object, with Unity's "destroyed equals null", Destroy at the end of
// the frame, and Instantiate of a whole hierarchy with references inside it remapped to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSaveInEditor = 4,
		NotEditable = 8,
		DontSaveInBuild = 16,
		DontUnloadUnusedAsset = 32,
		DontSave = 52,
		HideAndDontSave = 61
	}

	public partial class Object
	{
		/// <summary>
		/// IDs here count up from 1 for every object, while Unity gives objects created at runtime
		/// negative IDs.
		/// </summary>
		static int nextInstanceID = 1;
		readonly int instanceID = nextInstanceID++;
		string m_Name = "";
		internal bool destroyed;
		internal bool destroyPending;

		/// <summary>A component's name is its game object's.</summary>
		public string name
		{
			get { return this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name; }
			set
			{
				if (this is Component c && c.m_GameObject != null)
					c.m_GameObject.name = value;
				else
					m_Name = value ?? "";
			}
		}

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID()
		{
			return instanceID;
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public override int GetHashCode()
		{
			return instanceID;
		}

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object))
				return false;
			return this == (Object)other;
		}

		static bool IsNull(Object o)
		{
			return ReferenceEquals(o, null) || o.destroyed;
		}

		public static bool operator ==(Object x, Object y)
		{
			bool xNull = IsNull(x), yNull = IsNull(y);
			if (xNull || yNull)
				return xNull && yNull;
			return ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y)
		{
			return !(x == y);
		}

		public static implicit operator bool(Object exists)
		{
			return !IsNull(exists);
		}

		public static void Destroy(Object obj)
		{
			Destroy(obj, 0f);
		}

		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj))
				return;
			if (t > 0f)
			{
				Host.DestroyLater(obj, Time.time + t);
				return;
			}
			if (obj.destroyPending)
				return;
			obj.destroyPending = true;
			Host.pendingDestroy.Add(obj);
		}

		/// <summary>Destroys the object itself; GameObject and Component send their messages first.</summary>
		internal virtual void DestroyNow()
		{
			destroyed = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null)
				go.transform.root.gameObject.dontDestroyOnLoad = true;
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		public static Object FindObjectOfType(Type type)
		{
			return FindObjectsOfType(type).FirstOrDefault();
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			return FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			var found = new List<Object>();
			foreach (var go in Host.SceneObjects())
			{
				if (!go.activeInHierarchy)
					continue;
				if (type.IsInstanceOfType(go))
					found.Add(go);
				foreach (var c in go.components)
					if (type.IsInstanceOfType(c))
						found.Add(c);
			}
			foreach (var so in Host.scriptableObjects)
				if (type.IsInstanceOfType(so) && !so.destroyed)
					found.Add(so);
			return found.ToArray();
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Instantiate((Object)original, null, false);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			return (T)Instantiate((Object)original, parent, false);
		}

		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
		{
			return (T)Instantiate((Object)original, parent, worldPositionStays);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return Instantiate(original, position, rotation, null);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
		{
			var copy = (T)Instantiate((Object)original, parent, false, false);
			var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
			if (t != null)
			{
				t.position = position;
				t.rotation = rotation;
			}
			Host.SendCreationMessages(t?.gameObject);
			return copy;
		}

		public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
		{
			return Instantiate(original, parent, worldPositionStays, true);
		}

		static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool sendMessages)
		{
			if (IsNull(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			var sourceGO = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceGO == null)
			{
				var copy = original.InstantiateCopy();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			var clone = CloneHierarchy(sourceGO, map);
			clone.name = sourceGO.name + "(Clone)";
			CopyComponentData(map);
			clone.transform.SetParentRaw(null);
			if (parent != null)
				clone.transform.SetParent(parent, worldPositionStays);
			if (sendMessages)
				Host.SendCreationMessages(clone);
			return (Object)map[original];
		}

		/// <summary>A copy of an object that is not part of a hierarchy (a material, a ScriptableObject).</summary>
		internal virtual Object InstantiateCopy()
		{
			var copy = (Object)MemberwiseClone();
			copy.destroyed = false;
			copy.destroyPending = false;
			typeof(Object).GetField(nameof(instanceID), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, nextInstanceID++);
			foreach (var f in Serializer.AllInstanceFields(copy.GetType(), typeof(Object)))
				f.SetValue(copy, Serializer.CopyValue(f.GetValue(copy), null));
			if (copy is ScriptableObject)
				Host.scriptableObjects.Add((ScriptableObject)copy);
			return copy;
		}

		static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
		{
			var clone = new GameObject(source.name, source.transform is RectTransform);
			clone.tag = source.tag;
			clone.layer = source.layer;
			clone.activeSelfRaw = source.activeSelf;
			map[source] = clone;
			map[source.transform] = clone.transform;
			clone.transform.CopyLocalFrom(source.transform);
			foreach (var c in source.components)
			{
				if (c is Transform)
					continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				clone.AttachRaw(copy);
				map[c] = copy;
			}
			foreach (Transform child in source.transform)
			{
				var childClone = CloneHierarchy(child.gameObject, map);
				childClone.transform.SetParentRaw(clone.transform);
			}
			return clone;
		}

		static void CopyComponentData(Dictionary<object, object> map)
		{
			foreach (var pair in map.ToList())
			{
				if (pair.Key is Transform || !(pair.Key is Component source))
					continue;
				var copy = (Component)pair.Value;
				if (source is Behaviour b)
					((Behaviour)copy).enabledRaw = b.enabled;
				copy.CopyFrom(source, map);
			}
		}
	}
}
