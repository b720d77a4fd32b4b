using System.Collections;
using System.Diagnostics;
using System.IO;
using ImaginationOverflow.UniversalDeepLinking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Environment = System.Environment;

namespace Diorama
{
	/// <summary>
	/// Startup object for the device app: hands deep links to a running copy or loads them itself,
	/// starts IPC and launches the secondary UI window.
	/// </summary>
	public class Startup : MonoBehaviour
	{
		public static string PrimaryUIProductName = "Diorama";
		public static string PrimaryUIName        = "Diorama";
		public static string SecondaryUIName      = "Diorama UI";
		public static string SecondaryUIPathInBuild = SecondaryUIName + ".exe";
		/// <summary>
		/// Must match this project's player settings.
		/// </summary>
		public static string SecondaryUIProductName = "Diorama UI";
		const string EXE_EXT = ".exe";

		/// <summary>
		/// The exe of the device app (which doesn't show any UI but handles input and does screenshotting).
		///
		/// Must match the exe name inside the device folder (see DioramaBuilder.cs).
		/// </summary>
		public const string LAUNCHER_EXE_NAME = "Diorama.exe";

		internal const string urlProtocol = "hashtagcontent";

		public  Text    debugText;
		private string  sceneToOpenAtStartup;
		
		/// <summary>
		/// Path to DioramaData.
		/// </summary>
		internal static string standaloneDataPath {
			// Trailing slash is trimmed first so "Assets/" also loses its suffix; in the editor
			// "C:/Proj/Assets" becomes "C:/Proj/", while a player's "_Data" path is returned
			// unchanged.
			get {
				Debug.LogFormat("Application.dataPath {0}", Application.dataPath);

				string path = Application.dataPath;

				if (path.EndsWith("\\") || path.EndsWith("/"))
					path = path.Substring(0, path.Length - 1);
				
				if (path.EndsWith("Assets"))
					path = path.Substring(0, path.Length - "Assets".Length);

				return path;
			}
		}

		/// <summary>
		///	deviceApp only
		/// </summary>
		internal static string streamingAssetsPath {
			get { return Path.Combine(standaloneDataPath, "StreamingAssets"); }
		}

		/// <summary>
		/// Returns the path to the StreamingAssets folder of the device (non-UI) app.
		///
		/// deviceApp only
		/// </summary>
		internal static string streamingAssetsPathOfDeviceApp() {
			// Relies on the product name matching the player settings of the secondary UI build.
			if (Application.productName == SecondaryUIProductName) {
				// we're inside of DioramaUI so we need to tell
				// then device app's exe where to look for
				// streamingAssets
				return Path.GetFullPath(Path.Combine(Startup.standaloneDataPath,
				                                     "..",
				                                     PrimaryUIName + "_Data/StreamingAssets"));
			}
			return streamingAssetsPath;
		}

		/// <summary>
		/// deviceApp only
		/// </summary>
		internal static string persistentDataPathOfDeviceApp() {
			if (Application.productName == SecondaryUIProductName) {
				// we're inside of DioramaUI so we need to return
				// the parent directory of our persistentDataPath
				return Path.GetFullPath(Path.Combine(Application.persistentDataPath, "..", PrimaryUIProductName));
			}
			
			// productName is the device app - just return its own
			// path
			return Application.persistentDataPath;
		}

		/// <summary>
		/// Useful for finding LRF
		/// </summary>
		internal static string pluginPath {
			get { return Path.Combine(standaloneDataPath, "Plugins"); }
		}

		internal static string GetPathToNativeTool(string name) {
			// A null name yields the Plugins folder itself plus ".exe"; "lrf" yields
			// "<data>/Plugins/lrf.exe".
			return Path.GetFullPath(Path.Combine(pluginPath, name ?? "")) + EXE_EXT;
		}

		internal static string deepLinkForSceneGUID(string guid) {
			return string.Format("{0}://scene/{1}", urlProtocol, guid);
		}

		private void OnEnable() {
			// Seeded per run so random template picks differ between launches.
			Random.InitState(Environment.TickCount);

			// Location of device app 'Diorama.exe'
			var deviceExePath =
				Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName)), ".."));
			// The device exe is expected one folder above the folder holding the running exe.
			deviceExePath = Path.Combine(deviceExePath, LAUNCHER_EXE_NAME);
			Debug.Log("setting DeferredExePath to " + deviceExePath);
			LinkProviderFactory.DeferredExePath = deviceExePath;
			// Subscribed in OnEnable, which runs before Start reads sceneToOpenAtStartup.
			DeepLinkManager.Instance.LinkActivated += LinkActivated;
			if (debugText && debugText.isActiveAndEnabled)
				Application.logMessageReceived += HandleLog;
		}

		private void OnDisable() {
			if (debugText)
				Application.logMessageReceived -= HandleLog;

			IPC.StopListening();
			IPC.StopSingleInstance();
		}

		private void HandleLog(string logString, string stackTrace, LogType type) {
			debugText.text += logString + "\n" + stackTrace + "\n";
		}

		internal static bool HasCommandLineArgCaseInsensitive(string arg) {
			// Whole-argument match only; both sides are lowercased, so "-Foo" matches "-foo" but
			// not "-foobar".
			arg = arg.ToLower();

			foreach (var currentArg in Environment.GetCommandLineArgs()) {
				if (currentArg.ToLower() == arg)
					return true;
			}

			return false;
		}

		private IEnumerator Start() {

			DontDestroyOnLoad(gameObject); // Survive the scene transition

			// A second copy only forwards its scene, if it has one, and quits without listening
			// for IPC or launching the UI.
			if (IPC.IsInstanceAlreadyRunning()) {
				// pass the deep link off to the already running instance

				if (!string.IsNullOrEmpty(sceneToOpenAtStartup)) {
					Debug.Log("sending ipc open " + sceneToOpenAtStartup);
					IPC.SendMessage("open", "scene", sceneToOpenAtStartup, false, IPC.IPC_EXT);
				}
				
				Application.Quit();
				yield break;
			}

			// Only the first instance listens, and it starts listening before the secondary UI is
			// launched.
			IPC.ListenForMessages(OnIPCMessage, IPC.Mode.WELRONORDeviceScreen);

			// handle IPC messages from the secondary ui window
			gameObject.AddComponent<IPCWindows>()
			          .SetIPCCallback(OnIPCMessage);

			yield return null; // wait a frame to ensure that OnEnable has run

			Analytics.Instance.OnStart();
			LaunchSecondaryUI();

			// A null guid only loads the main scene.
			StartCoroutine(LoadScene(sceneToOpenAtStartup));
		}

		/// <summary>
		/// deviceApp only
		///
		/// This is an important function because it is the way that
		/// all of the IPC messages get routed.
		///
		/// Note that UIState must be enabled prior to
		/// calling this!
		/// </summary>
		internal static void RegisterForIPCMessagesFromDeviceApp() {
			IPC.ListenForMessages(OnIPCMessage, IPC.Mode.MainMonitor2DUI);
			
			// handle IPC messages from the deviceApp
			// (basically just messages from LKG)
			UIState.Instance.gameObject.AddComponent<IPCWindows>().SetIPCCallback(OnIPCMessage);
		}

		private static void LaunchSecondaryUI() {
			var uiPath = Application.dataPath;
			// In a player this ends up two folders above the _Data folder; in the editor one
			// folder above Assets, in the project folder.
			if (Application.platform == RuntimePlatform.WindowsPlayer)
			{
				// inside of DioramaUI/DioramaUI_Data
				uiPath += "/../../";
			}
			else if (Application.platform == RuntimePlatform.WindowsEditor)
			{
				uiPath += "/../";
			}
			uiPath += SecondaryUIPathInBuild;
			
			Debug.Log(uiPath);

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.FileName = uiPath;
			// Disposing releases only the Process handle; the launched window keeps running.
			using (Process exeProcess = new Process())
			{
				exeProcess.StartInfo = startInfo;
				// Launch failures are logged, not thrown, so the main scene still loads without
				// the UI window.
				try
				{
					exeProcess.Start();
				}
				catch (System.Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		private static void OnIPCMessage(string action, string type, string guid) {
			if (action == "open" && type == "scene" && !string.IsNullOrEmpty(guid))
			{
				_LoadTimeline(guid);
			}
			else if (action == "ui")
			{
				// this is a simple message bus for proxying messages
				// between the UI and the deviceApp
				UIState.OnReceivedBridgeMessage(type, guid);
			} else if (action == "lkg_ui_state") {
				UIState.OnReceivedLKGUIState(type, guid);
			}
			else
			{
				Debug.LogWarningFormat("unhandled ipc message {0} {1} {2}",
				              action,
				              type,
				              guid);
			}
		}

		private static void _LoadTimeline(string guid) {
			UIState.FindObjectOfType<UIState>().OnLoadTimeline(guid);
		}

		private void LinkActivated(LinkActivation s) {
			string prefixUrl = string.Format("{0}://scene/", urlProtocol);
			if (s.Uri.StartsWith(prefixUrl)) {
				string guid = s.Uri.Substring(prefixUrl.Length);

				Debug.Log("saving guid for later " + guid);
				sceneToOpenAtStartup = guid;

				// Also kept in CrossSceneState so it is still readable after the scene change.
				CrossSceneState.Instance.sceneOpenedFromGalleryLink = sceneToOpenAtStartup;
			} else {
				Debug.LogWarning("unrecognized deep link: " + s.Uri);
			}
		}

		/// <summary>
		/// maybe unused
		/// </summary>
		private bool HandleURL(string url) {
			if (url.StartsWith("scene/")) {
				string guid = url.Substring("scene/".Length);
				
				StartCoroutine(LoadScene(guid));
				
				return true;
			}
			
			Debug.LogWarning("HandleURL - unhandled: '" + url + "'");
			return false;
		}

		private IEnumerator LoadScene(string sceneGUID) {
			SceneManager.LoadScene(UIState.MAIN_SCENE_NAME);
			// LoadScene finishes on the next frame, so UIState in the main scene can only be found
			// after this yield.
			yield return null;

			if (sceneGUID != null) {
				_LoadTimeline(sceneGUID);
			}
		}
	}
} // end namespace
