// Stand-in for the Unity engine: Application (the player folder's paths, product name, platform,
// Quit, OpenURL, the log callback), Debug (to standard output) and Screen.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		static string m_DataPath;

		/// <summary>The player's product name (the host sets it before the first scene).</summary>
		public static string productName { get; set; } = "Player";

		public static string companyName { get; set; } = "DefaultCompany";

		/// <summary>The player folder's &lt;Product&gt;_Data.</summary>
		public static string dataPath
		{
			get { return m_DataPath ?? Path.Combine(AppContext.BaseDirectory, productName + "_Data"); }
			set { m_DataPath = value; }
		}

		public static string streamingAssetsPath
		{
			get { return Path.Combine(dataPath, "StreamingAssets"); }
		}

		/// <summary>&lt;root&gt;/&lt;company&gt;/&lt;product&gt;; the root comes from the UNITY_PERSISTENT_ROOT setting, by default ~/.config/unity3d.</summary>
		public static string persistentDataPath
		{
			get
			{
				var root = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_ROOT");
				if (string.IsNullOrEmpty(root))
					root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d");
				var path = Path.Combine(root, companyName, productName);
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string temporaryCachePath
		{
			get
			{
				var path = Path.Combine(Path.GetTempPath(), companyName, productName);
				Directory.CreateDirectory(path);
				return path;
			}
		}

		/// <summary>The player is built for Windows; this is what the scripts see.</summary>
		public static RuntimePlatform platform
		{
			get { return RuntimePlatform.WindowsPlayer; }
		}

		public static bool isEditor
		{
			get { return false; }
		}

		public static bool isPlaying
		{
			get { return true; }
		}

		public static int targetFrameRate { get; set; } = -1;

		public static event LogCallback logMessageReceived;

		public static void OpenURL(string url)
		{
			// This stub only logs the link, unlike Unity, which opens it in the browser.
			Debug.Log("OpenURL: " + url);
		}

		public static void Quit()
		{
			// This stub only sets the host's flag, unlike Unity, which ends the player.
			Host.quitRequested = true;
		}

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			logMessageReceived?.Invoke(condition, stackTrace, type);
		}
	}

	public class Debug
	{
		static void Write(LogType type, string message)
		{
			var prefix = type == LogType.Log ? "" : type + ": ";
			lock (typeof(Debug))
			{
				Host.Output.WriteLine(prefix + message);
				Host.Output.Flush();
			}
			Application.RaiseLog(message, type == LogType.Exception || type == LogType.Error ? Environment.StackTrace : "", type);
		}

		static string Text(object message)
		{
			return message == null ? "Null" : message.ToString();
		}

		public static void Log(object message)
		{
			Write(LogType.Log, Text(message));
		}

		public static void Log(object message, Object context)
		{
			Log(message);
		}

		public static void LogFormat(string format, params object[] args)
		{
			Log(string.Format(format, args));
		}

		public static void LogWarning(object message)
		{
			Write(LogType.Warning, Text(message));
		}

		public static void LogWarning(object message, Object context)
		{
			LogWarning(message);
		}

		public static void LogWarningFormat(string format, params object[] args)
		{
			LogWarning(string.Format(format, args));
		}

		public static void LogError(object message)
		{
			Write(LogType.Error, Text(message));
		}

		public static void LogError(object message, Object context)
		{
			LogError(message);
		}

		public static void LogErrorFormat(string format, params object[] args)
		{
			LogError(string.Format(format, args));
		}

		public static void LogException(Exception exception)
		{
			Write(LogType.Exception, exception.ToString());
		}

		public static void LogException(Exception exception, Object context)
		{
			LogException(exception);
		}
	}

	public sealed class Screen
	{
		public static int width { get; set; } = 1280;
		public static int height { get; set; } = 720;
	}
}
