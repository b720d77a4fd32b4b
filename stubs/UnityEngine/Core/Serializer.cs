// Stand-in for the Unity engine: Unity's serialization rules, shared by Instantiate and JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	/// <summary>An engine value that makes its own copy when the object holding it is instantiated.</summary>
	internal interface IInstantiateCopy
	{
		object CopyForInstantiate(Dictionary<object, object> map);
	}

	internal static class Serializer
	{
		const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly Dictionary<(Type, Type), List<FieldInfo>> allFields = new Dictionary<(Type, Type), List<FieldInfo>>();
		static readonly Dictionary<Type, List<FieldInfo>> serializedFields = new Dictionary<Type, List<FieldInfo>>();

		/// <summary>Every instance field of type and its bases, up to (not including) stopAt.</summary>
		public static List<FieldInfo> AllInstanceFields(Type type, Type stopAt)
		{
			lock (allFields)
			{
				if (allFields.TryGetValue((type, stopAt), out var list))
					return list;
				list = new List<FieldInfo>();
				for (var t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
					list.AddRange(t.GetFields(InstanceFields));
				allFields[(type, stopAt)] = list;
				return list;
			}
		}

		/// <summary>The fields Unity serializes: public or [SerializeField], not static, readonly or [NonSerialized], of a serializable type.</summary>
		public static List<FieldInfo> SerializedFields(Type type)
		{
			lock (serializedFields)
			{
				if (serializedFields.TryGetValue(type, out var list))
					return list;
				list = new List<FieldInfo>();
				var chain = new List<Type>();
				for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
					&& t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
					chain.Insert(0, t);
				foreach (var t in chain)
					foreach (var f in t.GetFields(InstanceFields))
						if (IsSerialized(f))
							list.Add(f);
				serializedFields[type] = list;
				return list;
			}
		}

		static bool IsSerialized(FieldInfo f)
		{
			if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
				return false;
			if (f.IsDefined(typeof(CompilerGeneratedAttribute), false))
				return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
				return false;
			return IsSerializableType(f.FieldType, true);
		}

		public static bool IsSerializableType(Type t, bool allowCollection)
		{
			if (t.IsPrimitive || t == typeof(string) || t.IsEnum)
				return t != typeof(IntPtr) && t != typeof(UIntPtr);
			if (typeof(Object).IsAssignableFrom(t))
				return true;
			if (allowCollection && t.IsArray && t.GetArrayRank() == 1)
				return IsSerializableType(t.GetElementType(), false);
			if (allowCollection && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializableType(t.GetGenericArguments()[0], false);
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer)
				return false;
			if (typeof(IInstantiateCopy).IsAssignableFrom(t))
				return true;
			return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericTypeDefinition
				&& (t.Namespace == null || !t.Namespace.StartsWith("System"));
		}

		/// <summary>A new script's serialized fields hold no nulls, as after Unity loads it: empty strings, arrays and lists, and new plain objects.</summary>
		public static void InitSerializedFields(object obj)
		{
			foreach (var f in SerializedFields(obj.GetType()))
			{
				var t = f.FieldType;
				if (f.GetValue(obj) != null || t.IsValueType || typeof(Object).IsAssignableFrom(t))
					continue;
				if (t == typeof(string))
					f.SetValue(obj, "");
				else if (t.IsArray)
					f.SetValue(obj, Array.CreateInstance(t.GetElementType(), 0));
				else
					f.SetValue(obj, JsonUtility.NewInstance(t));
			}
		}

		/// <summary>A copy of a field's value for a clone: references into the copied hierarchy are remapped, containers and plain serializable objects copied.</summary>
		public static object CopyValue(object value, Dictionary<object, object> map)
		{
			switch (value)
			{
				case null:
					return null;
				case Object o:
					return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
				case string _:
					return value;
				case IInstantiateCopy c:
					return c.CopyForInstantiate(map);
				case Delegate d:
					return CopyDelegate(d, map);
				case Array a:
				{
					var copy = (Array)a.Clone();
					if (!a.GetType().GetElementType().IsPrimitive)
						for (int i = 0; i < copy.Length; i++)
							copy.SetValue(CopyValue(copy.GetValue(i), map), i);
					return copy;
				}
			}
			var type = value.GetType();
			if (type.IsPrimitive || type.IsEnum)
				return value;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (var item in (IList)value)
					list.Add(CopyValue(item, map));
				return list;
			}
			if (!type.IsDefined(typeof(SerializableAttribute), false) || (type.Namespace != null && type.Namespace.StartsWith("System")))
				return value;
			var clone = RuntimeHelpers.GetUninitializedObject(type);
			foreach (var f in AllInstanceFields(type, null))
				f.SetValue(clone, CopyValue(f.GetValue(value), map));
			return clone;
		}

		/// <summary>A delegate aimed at an object inside the copied hierarchy is aimed at its copy; others stay as they are.</summary>
		public static Delegate CopyDelegate(Delegate d, Dictionary<object, object> map)
		{
			Delegate result = null;
			foreach (var part in d.GetInvocationList())
			{
				if (part.Target != null && map != null && map.TryGetValue(part.Target, out var target))
					result = Delegate.Combine(result, Delegate.CreateDelegate(part.GetType(), target, part.Method));
				else
					result = Delegate.Combine(result, part);
			}
			return result;
		}
	}
}
