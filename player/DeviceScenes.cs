// The start: each app's scenes, built in code from the program's classes as their scene files held them.
using Diorama;
using LookingGlass;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using static Player.Make;

namespace Player
{
	public static partial class Scenes
	{
		/// <summary>The layer of the props' sticker quads, the one PropPlacer selects on.</summary>
		public const int PropLayer = 8;

		/// <summary>Where issue 10's panels go: the main scene's canvas and its UIState (both apps).</summary>
		static partial void AddPanels(Canvas canvas, UIState ui);

		/// <summary>The device app: "Startup" (the first scene) and the main scene.</summary>
		public static void RegisterDevice()
		{
			Host.RegisterScene("Startup", () =>
			{
				var startup = Add<Startup>("Startup");
				var text = UI<Text>("Debug Text", Canvas("Debug Canvas", startup.transform).transform, 0f, 0f, 800f, 600f);
				text.gameObject.SetActive(false);
				startup.debugText = text;
			});
			Host.RegisterScene(UIState.MAIN_SCENE_NAME, BuildDeviceMain);
		}

		/// <summary>The 2D UI app: its main scene only, which it starts in.</summary>
		public static void RegisterUI()
		{
			Host.RegisterScene(UIState.MAIN_SCENE_NAME, () =>
			{
				var ui = Add<UIState>("UIState");
				ui.startState = UIState.State.Editing;
				EventSystem<CustomInputModule>();
				var canvas = Canvas("Canvas");
				Dialogs(canvas, ui);
				AddPanels(canvas, ui);
			});
		}

		static void Dialogs(Canvas canvas, UIState ui)
		{
			var tooltips = canvas.gameObject.AddComponent<TooltipManager>();
			tooltips.tooltip = UI("Tooltip", canvas.transform, 0f, -300f, 300f, 30f).gameObject;
			tooltips.label = Label("Label", tooltips.tooltip.transform, "");
			tooltips.tooltip.SetActive(false);
			var dialog = UI<ConfirmDialog>("Confirm Dialog", canvas.transform, 0f, 0f, 400f, 200f);
			dialog.message = Label("Message", dialog.transform, "", 0f, 40f, 380f, 80f);
			dialog.cancelButton = Button("Button Cancel", dialog.transform, "Cancel", -80f, -60f);
			dialog.yesButton = Button("Button Yes", dialog.transform, "Yes", 80f, -60f);
			dialog.gameObject.SetActive(false);
			ui.confirmDialog = dialog;
		}

		static void BuildDeviceMain()
		{
			// Made first, so that its Start subscribes before UIState's Start enters the Title state.
			var song = Add<IntroSong>("Intro Song");
			song.introClip = AudioClip.Create("intro", 4410, 1, 44100, false);
			song.loopClip = AudioClip.Create("loop", 4410, 1, 44100, false);
			song.filter = song.gameObject.AddComponent<AudioLowPassFilter>();
			var ui = Add<UIState>("UIState");
			ui.startState = UIState.State.Title;
			EventSystem<CustomInputModule>();
			var canvas = Canvas("Canvas");
			var fade = ui.gameObject.AddComponent<FadeOutUI>();
			fade.ui = canvas.gameObject.AddComponent<CanvasGroup>();
			Dialogs(canvas, ui);

			// The camera rig: CameraManager moves the rig, Holoplay's camera is the main camera.
			var rig = Add<CameraManager>("Camera Rig");
			rig.titlePosition = new Vector3(0f, 6f, 0f); // high enough that the tilted camera sees none of the stage
			var holo = Obj("Holoplay", rig.transform, typeof(Camera)).AddComponent<Holoplay>();
			holo.size = rig.defaultSize;
			holo.fov = rig.defaultFov;
			// Tilted down about the rig, at the floor's centre: the stage is seen from above, and the pointer's ray anywhere over the results meets the floor.
			holo.transform.localRotation = Quaternion.Euler(30f, 0f, 0f);
			holo.transform.localPosition = holo.transform.localRotation * new Vector3(0f, 0f, -holo.camDist);
			holo.tag = "MainCamera";
			holo.gameObject.AddComponent<UnityEngine.EventSystems.PhysicsRaycaster>().eventMask = 1 << PropLayer;
			rig.cameraParent = rig.transform;
			rig.capture = holo;
			var volume = holo.gameObject.AddComponent<PostProcessVolume>();
			volume.isGlobal = true;
			volume.sharedProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
			volume.sharedProfile.AddSettings<UserLUT>();
			holo.gameObject.AddComponent<CapturePrefs>();
			holo.gameObject.AddComponent<HoloplayRecorder>().enabled = false;
			holo.gameObject.AddComponent<QuiltVideoRecorder>();
			var uiCam = Obj("UI Camera", holo.transform, typeof(Camera)).AddComponent<HoloplayUICamera>();
			uiCam.holoplay = holo;
			uiCam.gameObject.AddComponent<EventCameraMarker>();
			var quilt = holo.gameObject.AddComponent<Quilt2DMode>();
			quilt.holoplay = holo;
			quilt.mainCam = holo.cam;
			quilt.uiCam = uiCam.GetComponent<Camera>();

			BuildSet(canvas);

			// The stage.
			var stage = Add<TimelineStage>("Stage");
			stage.timeline = null;
			stage.VideoPrefab = VideoPrefab();
			stage.screenshotCamera = holo.cam;
			var placer = stage.gameObject.AddComponent<PropPlacer>();
			placer.raycastCamera = holo.cam;
			placer.placingBounds = Add<BoxCollider>("Placing Bounds");
			placer.placingBounds.gameObject.layer = 2;
			placer.placingBounds.isTrigger = true;
			placer.placingBounds.size = new Vector3(4f, 3f, 3f);
			placer.SelectableLayerMask = 1 << PropLayer;
			stage.gameObject.AddComponent<SceneRecorder>();
			stage.gameObject.AddComponent<TimelineUndo>();
			stage.gameObject.AddComponent<TimelinePlayer>().Animate = true;
			ui.stage = stage;
			ui.placer = placer;

			Add<RGBDImages>("RGBD Images");
			var trash = UI<Image>("Trash", canvas.transform, 580f, -300f, 80f, 80f).gameObject.AddComponent<HoverGroup>();
			placer.TrashHover = trash;
			var drag = Add<FileDragAndDrop>("Drag Images Into Scene").gameObject;
			drag.AddComponent<WebPConverter>();
			drag.AddComponent<GIF2WebPRunner>();
			drag.AddComponent<Mp4Converter>();
			drag.AddComponent<DragImagesIntoScene>();
			Add<SpeechController>("Speech");
			var debug = Canvas("Debug Info");
			UI<Text>("Text", debug.transform, 0f, 0f, 600f, 400f);
			debug.gameObject.AddComponent<DebugInfo>();
			debug.enabled = false;
			AddPanels(canvas, ui);
			EditingControls(canvas, ui);
			// Depth photos dropped on the window while the depth photo tab shows; every other drop goes to DragImagesIntoScene.
			var depthDrop = Add<FileDragAndDrop>("Depth Image Drop", ui.searchManager.rgbdSettingsSidebar.transform).gameObject;
			depthDrop.AddComponent<DepthImageDragAndDrop>();
			ui.searchManager.rgbdSettingsSidebar.SetActive(false);
			depthDrop.AddComponent<DropHandOver>().other = drag;
			// Output: the scene video (to the Desktop) and the trailer of the templates (under persistentDataPath/Trailer).
			var trailer = Add<TrailerRecorder>("Trailer Recorder");
			trailer.mp4OutputFolder = System.IO.Path.Combine(Application.persistentDataPath, "Trailer");
			trailer.outputFolderName = System.IO.Path.Combine(trailer.mp4OutputFolder, "Output");
			(trailer.resultWidth, trailer.resultHeight) = (640, 360);
			trailer.takes = new System.Collections.Generic.List<TrailerRecorder.Take>
			{
				new TrailerRecorder.Take { name = "cat", url = "Templates/cat.json", isStreamingAssetsPath = true, length = 1f },
				new TrailerRecorder.Take { name = "stars", url = "Templates/stars.json", isStreamingAssetsPath = true, length = 1f },
			};
			var recorder = holo.GetComponent<QuiltVideoRecorder>();
			Row(canvas.transform.Find("Editing"), 385f, -280f, ("Record Video", () => recorder.RecordCurrentSceneAndEncode()), ("Record Trailer", () => trailer.RecordAllAndEncode()));
		}

		/// <summary>The set: SetDesign with its controls, Filters with two entries in each list, backdrop and floor.</summary>
		static void BuildSet(Canvas canvas)
		{
			RenderSettings.skybox = Material("Skybox/Cubemap");
			var set = Add<SetDesign>("Set Design");
			var filters = set.gameObject.AddComponent<Filters>();
			set.collisionBounds = Obj("Collision Bounds", set.transform).transform;
			set.backgroundGeometry = Obj("Background Geometry", set.transform);
			var floor = Quad("Floor", set.backgroundGeometry.transform).gameObject.AddComponent<BackdropElement>();
			floor.type = BackdropElement.Type.Floor;
			floor.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			floor.transform.localScale = new Vector3(6f, 4f, 1f);
			var backdrop = Quad("Backdrop", set.backgroundGeometry.transform).gameObject.AddComponent<BackdropElement>();
			backdrop.transform.localPosition = new Vector3(0f, 0.5f, 2f);
			backdrop.transform.localScale = new Vector3(6f, 3f, 1f);

			FillFilters(filters, name => Obj(name, set.transform));
			foreach (var l in filters.lightingSetups)
				Add<Light>("Light", l.parent.transform).transform.localRotation = Quaternion.Euler(50f, -30f, 0f);
			filters.lightingSetups[1].parent.AddComponent<Fog>().settings = new Fog.FogSettings { enabled = true, density = 0.05f, color = new Color(0.1f, 0.1f, 0.2f), fogEndDistance = 10f };

			var controls = UI("Set Design Controls", canvas.transform, 0f, 300f, 800f, 40f);
			set.buttonNextStage = Button("Button Backdrop", controls, "Backdrop", -300f);
			set.buttonNextLightingSetup = Button("Button Lighting", controls, "Lighting", -180f);
			set.buttonNextEffect = Button("Button Effect", controls, "Effect", -60f);
			set.buttonNextColorScheme = Button("Button Colors", controls, "Colors", 60f);
			set.sliderEffectContribution = Slider("Slider Effect", controls, 220f);
			set.sliderBackgroundHue = Slider("Slider Background Hue", controls, 220f, -30f);
			set.sliderFloorHue = Slider("Slider Floor Hue", controls, 220f, -60f);
		}

		/// <summary>Filters' lists, a "default" entry and one more in each; part makes a lighting setup's or backdrop's parent (none in the 2D UI app).</summary>
		static void FillFilters(Filters filters, System.Func<string, GameObject> part)
		{
			Texture2D blank = Blank();
			Cubemap Sky() => new Cubemap(4, TextureFormat.RGBA32, false);
			filters.filters = new[]
			{
				new Filters.FilterInfo { id = "default", displayName = "None" },
				new Filters.FilterInfo { id = "warm", displayName = "Warm", lut = blank },
			};
			filters.colorSchemes = new[]
			{
				new Filters.ColorSchemeInfo { id = "default", displayName = "White", backgroundTexture = blank, floorTexture = blank },
				new Filters.ColorSchemeInfo { id = "warm", displayName = "Warm", backgroundColor = new Color(1f, 0.8f, 0.6f), floorColor = new Color(0.9f, 0.6f, 0.4f), backgroundTexture = blank, floorTexture = blank },
			};
			filters.lightingSetups = new[]
			{
				new Filters.LightingSetupInfo { id = "default", displayName = "Day", cubemap = Sky(), parent = part?.Invoke("Lighting Day") },
				new Filters.LightingSetupInfo { id = "night", displayName = "Night", cubemap = Sky(), ambientIntensity = 0.1f, parent = part?.Invoke("Lighting Night") },
			};
			filters.backdrops = new[]
			{
				new Filters.BackdropInfo { id = "default", displayName = "Room", parent = part?.Invoke("Backdrop Room") },
				new Filters.BackdropInfo { id = "open", displayName = "Open", parent = part?.Invoke("Backdrop Open"), hideDefaultGeometry = true },
				new Filters.BackdropInfo { id = "stage", displayName = "Stage", parent = part?.Invoke("Backdrop Stage") },
			};
		}

		/// <summary>A prop on the stage: the sticker quad, the RGBD mesh, the light, their icons and the hover UI.</summary>
		static GameObject VideoPrefab()
		{
			var root = Host.CreatePrefab("VideoPrefab");
			var prop = root.AddComponent<PlaceableProp>();
			var hover = root.AddComponent<PropHover>();
			hover.camFinder = root.AddComponent<FindEventCamera>();

			var quad = Quad("Sticker", root.transform, PropLayer);
			quad.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.05f);
			quad.gameObject.AddComponent<WebPAnimator>()._targetComponent = quad;
			prop._propRenderer = quad;
			hover.sprite = quad;

			var mesh = Obj("RGBDMesh", root.transform, typeof(MeshFilter), typeof(MeshRenderer));
			mesh.layer = PropLayer;
			var box = mesh.AddComponent<BoxCollider>();
			box.size = new Vector3(1f, 1f, 0.05f);
			box.enabled = false;
			mesh.GetComponent<MeshRenderer>().sharedMaterial = Material();
			mesh.GetComponent<MeshRenderer>().enabled = false;
			prop.rgbdMesh = mesh.AddComponent<RGBDMesh>();
			prop.rgbdMesh.enabled = false;

			prop._light = Add<Light>("Light", root.transform);
			prop._light.type = LightType.Spot;
			prop._light.gameObject.SetActive(false);

			var canvas = Canvas("Canvas", root.transform, RenderMode.WorldSpace);
			canvas.transform.localPosition = new Vector3(0f, 0f, -0.05f);
			canvas.transform.localScale = Vector3.one * 0.01f;
			canvas.gameObject.AddComponent<ResizeCanvasToBounds>();
			hover.canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
			hover.UI = (RectTransform)canvas.transform;
			prop._lightIcon = Icon("Light Icon", canvas.transform, "Light");
			prop._lightIconDisabled = UI<Image>("Disabled", prop._lightIcon.transform, 0f, 0f, 40f, 40f).gameObject;
			prop._rgbdIcon = Icon("Depth Icon", canvas.transform, "Depth photo");
			hover.UIParent = Stretch(UI("UI Parent", canvas.transform)); // after the icons: the buttons take the clicks over them
			hover.UIPrefab = PropUIPrefab();
			return root;
		}

		static RectTransform Stretch(RectTransform rt)
		{
			(rt.anchorMin, rt.anchorMax, rt.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
			return rt;
		}

		static GameObject Icon(string name, Transform parent, string tooltip)
		{
			var icon = UI<Image>(name, parent, 0f, 0f, 40f, 40f).gameObject;
			icon.AddComponent<ShowTooltip>().text = tooltip;
			icon.SetActive(false);
			return icon;
		}

		/// <summary>The buttons shown on the selected prop; PropPlacer knows the scale and move handles by name.</summary>
		static GameObject PropUIPrefab()
		{
			var root = Host.CreatePrefab("PropUI", true);
			var ui = root.AddComponent<PropUI>();
			Stretch((RectTransform)root.transform);
			ui.buttonsParent = UI("Buttons", root.transform, 0f, 0f, 0f, 0f);
			ui.buttonsParentCanvasGroup = ui.buttonsParent.gameObject.AddComponent<CanvasGroup>();
			ui.visibilityCheckTop = UI("Top", root.transform, 0f, 50f, 1f, 1f);
			ui.visibilityCheckBottom = UI("Bottom", root.transform, 0f, -50f, 1f, 1f);
			// The scale handle on the top left corner (Dragging scales from it, the lower right one staying), the move handle top right.
			ui.ScaleButton = Button("Button Scale", ui.buttonsParent, "", 0f, 0f, 30f, 30f).gameObject;
			ui.MoveButton = Button("Button Move", ui.buttonsParent, "", 0f, 0f, 30f, 30f).gameObject;
			((RectTransform)ui.ScaleButton.transform).anchorMin = ((RectTransform)ui.ScaleButton.transform).anchorMax = new Vector2(0f, 0.5f);
			((RectTransform)ui.MoveButton.transform).anchorMin = ((RectTransform)ui.MoveButton.transform).anchorMax = new Vector2(1f, 0.5f);
			ui.buttonLock = Button("Button Lock", ui.buttonsParent, "", 0f, 0f, 30f, 30f);
			ui.buttonToggle = Button("Button Toggle", ui.buttonsParent, "", 0f, 0f, 30f, 30f);
			ui.ScaleButton.AddComponent<ShowTooltip>().text = "Scale";
			ui.MoveButton.AddComponent<ShowTooltip>().text = "Move";
			return root;
		}
	}

	/// <summary>Stands for the scene's hand-over of file drops: while this object's drop hook is active, the other one is off.</summary>
	public class DropHandOver : MonoBehaviour
	{
		public GameObject other;

		void OnEnable()
		{
			other.SetActive(false);
		}

		void OnDisable()
		{
			if (other)
				other.SetActive(true);
		}
	}
}
