using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama
{
	/// <summary>
	/// The app's state (which panel shows, whether the stage can be edited) and the bus for the ops
	/// the panels send: in the 2D UI app an op goes to the device app as an IPC file message, in the
	/// device app it is applied at once. The device app publishes its state back the same way.
	/// </summary>
	public class UIState : MonoBehaviour
	{
		/// <summary>The name the start registers the main scene under.</summary>
		public const string MAIN_SCENE_NAME = "Main";

		public enum State
		{
			Title,
			NewSceneMenu,
			Editing,
			Editing_NoStickerPropSelected,
			Browsing,
			Autoplay,
			Credits,
			Publishing,
			ConfirmPublish
		}

		public enum Op
		{
			AddProp,
			SetBG,
			SetRGBDImage,
			ChangeSetDesign,
			SceneManagement,
			PrefsDidChange,
			DeveloperSettings,
			ChangeRGBDImageParams
		}

		/// <summary>
		/// The payloads, one for each op, under the op's name.
		/// </summary>
		public static class Ops
		{
			[Serializable]
			public struct AddProp
			{
				public string url;
				public float aspect;
				public string author;
				public string searchTerm;
			}

			[Serializable]
			public struct SetBG
			{
				public string url;
				public string author;
			}

			[Serializable]
			public struct SetRGBDImage
			{
				public string colorFilename;
			}

			[Serializable]
			public struct ChangeSetDesign
			{
				public Filters.Type type;
				public string id;
			}

			[Serializable]
			public struct SceneManagement
			{
				public enum Mode
				{
					Save,
					Load
				}

				public Mode mode;
				public string scene_name;
			}

			[Serializable]
			public struct PrefsDidChange
			{
			}

			[Serializable]
			public struct DeveloperSettings
			{
				public bool VerboseLogging;
			}

			[Serializable]
			public struct ChangeRGBDImageParams
			{
				public float depthiness;
				public float cutoffPoint;
				public float focus;
			}
		}

		public static class AppStates
		{
			[Serializable]
			public struct DidLoadScene
			{
				public Ops.ChangeRGBDImageParams rgbdParams;
				public SetDesign.State setDesignState;
			}
		}

		/// <summary>The panel shown in a state.</summary>
		[Serializable]
		public class StatePanel
		{
			public State state;
			public GameObject panel;
		}

		public State startState;
		public List<StatePanel> panels = new List<StatePanel>();
		public TimelineStage stage;
		public PropPlacer placer;
		public SearchManager searchManager;
		public ConfirmDialog confirmDialog;
		public Slider depthSlider, cutoffSlider, focusSlider;
		public bool remixingScene;
		public Action<State> OnStateChanged;
		bool registeredForDeviceApp;

		public static UIState Instance { get; private set; }
		public static bool VerboseLogging { get; private set; }
		public static bool handlingMessageFromDesktopUI { get; private set; }

		public static bool SecondScreenUI
		{
			get { return Application.productName == Startup.SecondaryUIProductName; }
		}

		public State state { get; private set; }

		void OnEnable()
		{
			Instance = this;
			SetupWebPPerformanceDefaults();
			if (SecondScreenUI && !registeredForDeviceApp)
			{
				registeredForDeviceApp = true;
				Startup.RegisterForIPCMessagesFromDeviceApp();
			}
		}

		void Start()
		{
			ChangeState(startState, false);
			// The device app asks for analytics consent until it has an answer.
			if (!SecondScreenUI && !Analytics.Responded)
				confirmDialog.Show("Send anonymous usage statistics to help improve the app?", "No", () => AnswerConsent(false), "Yes", () => AnswerConsent(true));
		}

		void AnswerConsent(bool consent)
		{
			Analytics.SetConsent(consent);
			confirmDialog.Hide();
		}

		/// <summary>
		/// Shows the state's panel and lets the stage be edited only in the Editing states. Panels
		/// switch at once, whatever animate says: none of them animates.
		/// </summary>
		public void ChangeState(State newState, bool animate = true)
		{
			bool wasEditing = IsEditingState(state);
			if (!SecondScreenUI && newState == State.Browsing && state != State.Browsing)
				Analytics.StartedBrowseScreen();
			state = newState;
			bool editing = IsEditingState(newState);
			if (!SecondScreenUI && editing != wasEditing)
			{
				if (editing)
					Analytics.StartedEditing();
				else
					Analytics.FinishedEditing(false);
			}
			foreach (var p in panels)
				p.panel.SetActive(p.state == newState || (editing && p.state == State.Editing));
			if (stage)
				stage.IsEditing = editing;
			if (placer)
				placer.enabled = editing;
			OnStateChanged?.Invoke(newState);
		}

		static bool IsEditingState(State s)
		{
			return s == State.Editing || s == State.Editing_NoStickerPropSelected;
		}

		void OnApplicationQuit()
		{
			if (!SecondScreenUI && IsEditingState(state))
				Analytics.FinishedEditing(true);
		}

		public void EditNewScene()
		{
			stage.StartNewTimeline();
			ChangeState(State.Editing);
		}

		/// <summary>
		/// Opens the locally saved scene of that guid on the stage and shows it in the scene browser.
		/// </summary>
		public void OnLoadTimeline(string guid)
		{
			var path = TimelineStage._getLocalPathRoot(guid) + ".json";
			if (File.Exists(path))
			{
				Analytics.OpenedSceneFromGallery(guid);
				StartCoroutine(LoadInBrowser(path));
			}
			else
				Debug.LogWarning("no saved scene " + guid + " at " + path);
		}

		IEnumerator LoadInBrowser(string path)
		{
			ChangeState(State.Browsing);
			// SceneBrowser takes the stage's DidLoadTimeline (the credits) a frame after it shows: load after that frame.
			yield return null;
			yield return null;
			stage.LoadFile(path);
		}

		public void SearchProps(string search)
		{
			var desktop = FindObjectOfType<DesktopUIState>();
			if (desktop)
			{
				desktop.OpenTab(DesktopUIState.Tab.Stickers);
				searchManager.Search(search);
			}
			else
				searchManager.SetSearchMode(SearchManager.SearchMode.Prop, search);
		}

		/// <summary>
		/// Imports a depth photo through the file dialog and shows the newest one.
		/// </summary>
		public void ShowNewPhotoDialog()
		{
			RGBDImages.ShowFileDialogToSelectNewRGBDImage(succeeded => {
				if (!succeeded)
					return;
				DidAddRGBDImages();
				var newest = RGBDImages.GetImageEntries().Last();
				Do(Op.SetRGBDImage, new Ops.SetRGBDImage { colorFilename = newest.colorImageFilename });
			});
		}

		/// <summary>
		/// Refreshes the depth photo list when it is showing.
		/// </summary>
		public void DidAddRGBDImages()
		{
			if (searchManager && searchManager.mode == SearchManager.SearchMode.RGBDFiles)
				searchManager.SetSearchMode(SearchManager.SearchMode.RGBDFiles);
		}

		public static void SetupWebPPerformanceDefaults()
		{
			var performance = ServerConfig.Instance.performance;
			WebPAnimator.UseTextureCompression = performance.compress_textures;
			WebPAnimator.TextureCompressionHighQuality = performance.use_high_quality_compression;
		}

		/// <summary>
		/// Opens the folder (path itself, or the one holding it) on the desktop.
		/// </summary>
		public static void OpenFolder(string path, bool isFolder, bool selectFile)
		{
			Application.OpenURL("file://" + (isFolder ? path : Path.GetDirectoryName(path)));
		}

		public static ConfirmDialog GetConfirmDialog()
		{
			return Instance && Instance.confirmDialog ? Instance.confirmDialog : null;
		}

		/// <summary>
		/// Sends an op: over IPC from the 2D UI app, applied at once in the device app.
		/// </summary>
		public static void Do<T>(Op op, T args)
		{
			if (SecondScreenUI)
				IPC.SendMessage("ui", op.ToString(), JsonUtility.ToJson(args), communicateWithMainApp: true);
			else
				Instance.Apply(op, args);
		}

		/// <summary>
		/// The device app's side of Do: an op that came over IPC.
		/// </summary>
		public static void OnReceivedBridgeMessage(string type, string id)
		{
			if (!Enum.TryParse(type, out Op op))
			{
				Debug.LogWarning("unknown op " + type);
				return;
			}
			var args = JsonUtility.FromJson(id, typeof(Ops).GetNestedType(type));
			handlingMessageFromDesktopUI = true;
			try
			{
				Instance.Apply(op, args);
			}
			finally
			{
				handlingMessageFromDesktopUI = false;
			}
		}

		void Apply(Op op, object args)
		{
			var setDesign = FindObjectOfType<SetDesign>();
			switch (args)
			{
				case Ops.AddProp a:
					placer.AddGIFYStickerInRandomPosition(a.url, a.aspect, a.author, a.searchTerm);
					break;
				case Ops.SetBG b:
					setDesign.SetBackgroundGIF(b.url);
					stage.SetBackgroundAuthor(b.author);
					Analytics.AddedBackground();
					break;
				case Ops.SetRGBDImage r:
					if (stage.RGBDPropState == null)
						stage.AddRGBDMesh();
					RGBDImages.Instance.SelectImage(r.colorFilename);
					StartCoroutine(PublishOnceBuilt(RGBDImages.Instance.GetTheOneRGBDMesh().GetComponent<MeshFilter>()));
					break;
				case Ops.ChangeSetDesign c when string.IsNullOrEmpty(c.id):
					switch (c.type)
					{
						case Filters.Type.Backdrop:
							setDesign.NextBackdrop();
							break;
						case Filters.Type.Lighting:
							setDesign.NextLightingSetup();
							break;
						case Filters.Type.Effect:
							setDesign.NextEffect();
							break;
						case Filters.Type.ColorScheme:
							setDesign.NextColorScheme();
							break;
					}
					break;
				case Ops.ChangeSetDesign c:
					setDesign.Set(c.type, c.id);
					break;
				case Ops.SceneManagement s:
					if (s.mode == Ops.SceneManagement.Mode.Save)
						stage.SavePortrait(s.scene_name);
					else
						stage.LoadPortrait(s.scene_name);
					break;
				case Ops.PrefsDidChange _:
					Prefs.LoadFromDisk();
					break;
				case Ops.DeveloperSettings d:
					VerboseLogging = d.VerboseLogging;
					break;
				case Ops.ChangeRGBDImageParams p:
					RGBDImages.Instance.SetDepth(p.depthiness, true);
					RGBDImages.Instance.SetBGCutoff(p.cutoffPoint, true);
					RGBDImages.Instance.SetFocus(p.focus, true);
					break;
			}
		}

		/// <summary>
		/// Publishes the scene's state, so the depth sliders show the selected photo's values, once its
		/// mesh is built from the loaded images (the focus is measured against the mesh).
		/// </summary>
		IEnumerator PublishOnceBuilt(MeshFilter mesh)
		{
			var built = mesh.sharedMesh;
			yield return new WaitUntil(() => mesh.sharedMesh != built);
			stage.PublishSceneStateChanges();
		}

		/// <summary>
		/// The device app publishes its state to the 2D UI app, and to its own panels.
		/// </summary>
		public static void PublishState<T>(T appState)
		{
			IPC.SendMessage("lkg_ui_state", typeof(T).Name, JsonUtility.ToJson(appState), extension: IPC.IPC_EXT_STATE_PUBLISH);
			if (!SecondScreenUI)
				OnReceivedLKGUIState(typeof(T).Name, JsonUtility.ToJson(appState));
		}

		/// <summary>
		/// The panels' side of PublishState: the effect toggles follow the device app's set design (their
		/// tab open or not), the depth sliders show the depth photo's values.
		/// </summary>
		public static void OnReceivedLKGUIState(string type, string id)
		{
			if (type != nameof(AppStates.DidLoadScene))
			{
				Debug.LogWarning("unknown app state " + type);
				return;
			}
			var loaded = JsonUtility.FromJson<AppStates.DidLoadScene>(id);
			Instance.focusSlider.SetValueWithoutNotify(loaded.rgbdParams.focus);
			// A moved depth photo publishes its focus alone (TimelineStage.PropPlacerDidMoveObject).
			if (string.IsNullOrEmpty(loaded.setDesignState.filterId))
				return;
			var effects = ((EffectsGUI[])Resources.FindObjectsOfTypeAll(typeof(EffectsGUI))).FirstOrDefault();
			if (effects)
				effects.UpdateForSetDesignState(loaded.setDesignState);
			Instance.depthSlider.SetValueWithoutNotify(loaded.rgbdParams.depthiness);
			Instance.cutoffSlider.SetValueWithoutNotify(loaded.rgbdParams.cutoffPoint);
		}
	}
}
