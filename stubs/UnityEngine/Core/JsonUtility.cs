// Stand-in for the Unity engine: JsonUtility with Unity's rules (public and [SerializeField] fields of
// [Serializable] types, no properties, lists and arrays, enums as numbers, null objects written as
// defaults, FromJsonOverwrite keeping the fields the JSON leaves out).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
	public static class JsonUtility
	{
		const int MaxDepth = 10;

		public static string ToJson(object obj)
		{
			return ToJson(obj, false);
		}

		public static string ToJson(object obj, bool prettyPrint)
		{
			if (obj == null)
				return "";
			var stream = new MemoryStream();
			// Indented output here uses two spaces per level, while Unity's pretty print indents
			// by four.
			using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
				WriteObject(w, obj, obj.GetType(), 0);
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		public static T FromJson<T>(string json)
		{
			return (T)FromJson(json, typeof(T));
		}

		public static object FromJson(string json, Type type)
		{
			if (string.IsNullOrEmpty(json))
				return null;
			if (typeof(Object).IsAssignableFrom(type))
				throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
			var obj = NewInstance(type);
			using (var doc = Parse(json))
				obj = ReadInto(doc.RootElement, obj, type, 0);
			return obj;
		}

		public static void FromJsonOverwrite(string json, object objectToOverwrite)
		{
			if (string.IsNullOrEmpty(json))
				return;
			if (objectToOverwrite == null)
				throw new ArgumentNullException(nameof(objectToOverwrite));
			if (objectToOverwrite.GetType().IsValueType)
				throw new ArgumentException("Cannot overwrite a value type");
			using (var doc = Parse(json))
				ReadInto(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType(), 0);
		}

		static JsonDocument Parse(string json)
		{
			try
			{
				return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
			}
			catch (JsonException e)
			{
				throw new ArgumentException("JSON parse error: " + e.Message, e);
			}
		}

		internal static object NewInstance(Type type)
		{
			if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
				return RuntimeHelpers.GetUninitializedObject(type);
			return Activator.CreateInstance(type, true);
		}

		static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
		{
			w.WriteStartObject();
			if (depth <= MaxDepth)
				foreach (var f in Serializer.SerializedFields(type))
				{
					w.WritePropertyName(f.Name);
					WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
				}
			w.WriteEndObject();
		}

		static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
		{
			if (type == typeof(string))
				w.WriteStringValue((string)value ?? "");
			else if (type == typeof(bool))
				w.WriteBooleanValue((bool)value);
			else if (type == typeof(float))
				WriteFloat(w, (float)value);
			else if (type == typeof(double))
				w.WriteRawValue(((double)value).ToString("R", CultureInfo.InvariantCulture));
			else if (type.IsEnum)
				w.WriteNumberValue(Convert.ToInt64(value));
			else if (type == typeof(char))
				w.WriteNumberValue((char)value);
			else if (type.IsPrimitive)
				w.WriteRawValue(Convert.ToString(value, CultureInfo.InvariantCulture));
			else if (typeof(Object).IsAssignableFrom(type))
			{
				w.WriteStartObject();
				w.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
				w.WriteEndObject();
			}
			else if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
			{
				var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
				w.WriteStartArray();
				if (value != null)
					foreach (var item in (IEnumerable)value)
						WriteValue(w, item, element, depth);
				w.WriteEndArray();
			}
			else
				WriteObject(w, value ?? NewInstance(type), type, depth);
		}

		static void WriteFloat(Utf8JsonWriter w, float f)
		{
			if (float.IsNaN(f) || float.IsInfinity(f))
				w.WriteRawValue(float.IsNaN(f) ? "NaN" : f > 0 ? "Infinity" : "-Infinity", true);
			else
				w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
		}

		/// <summary>Reads the JSON object's properties into the object's serialized fields; returns the object (a new box for structs).</summary>
		static object ReadInto(JsonElement e, object obj, Type type, int depth)
		{
			if (e.ValueKind != JsonValueKind.Object || depth > MaxDepth)
				return obj;
			foreach (var f in Serializer.SerializedFields(type))
			{
				if (!TryGetProperty(e, f, out var v))
					continue;
				f.SetValue(obj, ReadValue(v, f.FieldType, f.GetValue(obj), depth + 1));
			}
			return obj;
		}

		static bool TryGetProperty(JsonElement e, FieldInfo f, out JsonElement v)
		{
			if (e.TryGetProperty(f.Name, out v))
				return true;
			foreach (FormerlySerializedAsAttribute a in f.GetCustomAttributes(typeof(FormerlySerializedAsAttribute), false))
				if (e.TryGetProperty(a.oldName, out v))
					return true;
			return false;
		}

		static object ReadValue(JsonElement v, Type type, object existing, int depth)
		{
			if (type == typeof(string))
				return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? "" : v.GetRawText();
			if (type == typeof(bool))
				return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
			if (type.IsEnum)
			{
				if (v.ValueKind == JsonValueKind.String && Enum.TryParse(type, v.GetString(), out var parsed))
					return parsed;
				return Enum.ToObject(type, v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble() : 0L);
			}
			if (type.IsPrimitive)
			{
				double d = v.ValueKind == JsonValueKind.Number ? v.GetDouble()
					: v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s
					: v.ValueKind == JsonValueKind.True ? 1 : 0;
				if (type == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l))
					return l;
				return Convert.ChangeType(type == typeof(float) || type == typeof(double) ? d : Math.Truncate(d), type, CultureInfo.InvariantCulture);
			}
			if (typeof(Object).IsAssignableFrom(type))
				return existing;
			if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
			{
				var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
				var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
				if (v.ValueKind == JsonValueKind.Array)
					foreach (var item in v.EnumerateArray())
						list.Add(ReadValue(item, element, element.IsValueType ? NewInstance(element) : null, depth));
				if (!type.IsArray)
					return list;
				var array = Array.CreateInstance(element, list.Count);
				list.CopyTo(array, 0);
				return array;
			}
			var target = existing ?? NewInstance(type);
			return ReadInto(v, target, type, depth);
		}
	}
}
