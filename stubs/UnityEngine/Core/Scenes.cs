// Stand-in for the Unity engine: SceneManager (scenes are built in code by the host) and Resources
// (Load reads <dataPath>/Resources/<name>.json into a new object).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
	public class SceneManager
	{
		/// <summary>Loads a scene the host registered under this name, at the start of the next frame.</summary>
		public static void LoadScene(string sceneName)
		{
			Host.LoadScene(sceneName);
		}
	}
}

namespace UnityEngine
{
	public sealed class Resources
	{
		/// <summary>Reads &lt;dataPath&gt;/Resources/&lt;path&gt;.json into a new T; null when there is none.</summary>
		public static T Load<T>(string path) where T : Object
		{
			return (T)Load(path, typeof(T));
		}

		public static Object Load(string path, Type type)
		{
			var file = Path.Combine(Application.dataPath, "Resources", path + ".json");
			if (!File.Exists(file))
				return null;
			var obj = typeof(ScriptableObject).IsAssignableFrom(type)
				? ScriptableObject.CreateInstance(type)
				: (Object)Activator.CreateInstance(type, true);
			JsonUtility.FromJsonOverwrite(File.ReadAllText(file), obj);
			obj.name = Path.GetFileName(path);
			return obj;
		}

		/// <summary>Every object of the type, inactive ones and prefabs included; the array is of that type, as Unity's.</summary>
		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			var found = Host.AllObjects()
				.SelectMany(g => g.components.Cast<Object>().Prepend(g))
				.Concat(Host.scriptableObjects)
				.Where(o => type.IsInstanceOfType(o) && !o.destroyed)
				.ToArray();
			var typed = (Object[])Array.CreateInstance(type, found.Length);
			Array.Copy(found, typed, found.Length);
			return typed;
		}
	}
}
