// The start: the panels of both apps, built in code: the state panels under UIState (device app) and the
// editing tools (both apps; the 2D UI app's send their ops over IPC), each control calling the program's method.
using System.Collections.Generic;
using Diorama;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Player.Make;
using Tab = Diorama.DesktopUIState.Tab;
using Mode = Diorama.SearchManager.SearchMode;

namespace Player
{
	public static partial class Scenes
	{
		/// <summary>
		/// Both apps pass through here, and ui.stage tells them apart. BuildDeviceMain sets it
		/// before calling this, while the 2D UI app never sets it. So the state panels and the prop
		/// buttons are built only when a stage exists, and the Editing panel is built in both.
		/// </summary>
		static partial void AddPanels(Canvas canvas, UIState ui)
		{
			var stage = ui.stage;
			// Returns a listener that captures the state, so each button moves UIState to its own
			// state when clicked.
			UnityAction GoTo(UIState.State state) => () => ui.ChangeState(state);
			if (stage)
			{
				var title = Panel("Title", canvas, ui, UIState.State.Title);
				Label("Label", title, Application.productName, 0f, 100f, 400f, 60f);
				// Four buttons 110 apart starting at -165 sit at -165, -55, 55 and 165, which
				// centres the row on the panel.
				Row(title, -165f, 0f, ("Templates", GoTo(UIState.State.NewSceneMenu)), ("Browse", GoTo(UIState.State.Browsing)),
					("Autoplay", () => { Analytics.UsedButtonTitleAutoplay(); ui.ChangeState(UIState.State.Autoplay); }),
					("Credits", () => { Analytics.UsedButtonTitleCredits(); ui.ChangeState(UIState.State.Credits); }));
				Templates(Panel("New Scene", canvas, ui, UIState.State.NewSceneMenu));
				Browser(Panel("Browse", canvas, ui, UIState.State.Browsing), ui, GoTo(UIState.State.Title));
				var autoplay = Panel("Autoplay", canvas, ui, UIState.State.Autoplay).gameObject.AddComponent<AutoplayScenes>();
				autoplay.authorTexts = new[] { Label("Author", autoplay.transform, "", 0f, -250f, 400f) };
				Row(autoplay.transform, 0f, -280f, ("Back", GoTo(UIState.State.Title)));
				// Credits and Publishing get the same placeholder: a label with the panel's name
				// and a Back button to the title.
				foreach (var (name, state) in new[] { ("Credits", UIState.State.Credits), ("Publishing", UIState.State.Publishing) })
				{
					var panel = Panel(name, canvas, ui, state);
					Label("Label", panel, name, 0f, 0f, 600f, 200f);
					Row(panel, 0f, -280f, ("Back", GoTo(UIState.State.Title)));
				}
			}
			else
			{
				// With no part function, every `part?.Invoke` yields null, so the lists are filled
				// but no lighting or backdrop parents are made.
				FillFilters(Add<Filters>("Filters"), null);
			}

			var editing = Panel("Editing", canvas, ui, UIState.State.Editing);
			var search = Search(editing, ui);
			var effects = Effects(editing, canvas);
			var settings = Settings(editing);
			var desk = editing.gameObject.AddComponent<DesktopUIState>();
			desk.tabs = new List<DesktopUIState.TabInfo>();
			// Six tab buttons from -275 end at 275, centred. They get no listener here, because
			// DesktopUIState is handed each button in its TabInfo.
			var tabs = Row(editing, -275f, 320f, ("Depth Photos", null), ("Backgrounds", null), ("Stickers", null), ("Words", null), ("Effects", null), ("Settings", null));
			// Each entry must match the tab button at the same index. The first four tabs share
			// the search panel and differ only in search mode; Effects and Settings carry
			// Mode.Prop.
			var tabPanels = new[] { (Tab.DepthPicture, search, Mode.RGBDFiles), (Tab.Background, search, Mode.Background), (Tab.Stickers, search, Mode.Prop),
				(Tab.Words, search, Mode.WordArt), (Tab.Effects, effects, Mode.Prop), (Tab.Settings, settings, Mode.Prop) };
			// The header text is read back from the label that Button created as the tab's child.
			for (int i = 0; i < tabs.Length; i++)
				desk.tabs.Add(new DesktopUIState.TabInfo { headerText = tabs[i].GetComponentInChildren<TMP_Text>().text, tabType = tabPanels[i].Item1,
					parentObject = tabPanels[i].Item2, searchMode = tabPanels[i].Item3, button = tabs[i] });
			SaveLoad(editing);

			if (stage)
			{
				var placer = ui.placer;
				// Seven buttons from -385 run to 275. The last four pass the stage's methods
				// directly, and the first three record analytics before acting on the selection.
				Row(editing, -385f, -320f, ("Flip", () => { Analytics.UsedButtonFlip(); placer.FlipSelected(); }),
					("Lock", () => { Analytics.UsedButtonLock(); placer.ToggleSelectedPropsLock(); }), ("Delete", () => { Analytics.UsedButtonDelete(); placer.DeleteSelectedProps(); }),
					("New", () => stage.StartNewTimeline()), ("Unlock All", stage.UnlockAll), ("Save Locally", stage.SaveLocally), ("Random Template", stage.LoadRandomTemplate));
				// The toggle's bool goes straight to TimelinePlayer.SetPlaying, which
				// BuildDeviceMain added to the stage.
				Toggle("Toggle Play", editing, "Play", 385f, -320f).onValueChanged.AddListener(stage.GetComponent<TimelinePlayer>().SetPlaying);
			}
			// Every registered panel starts hidden, so none shows until UIState activates one.
			foreach (var p in ui.panels)
				p.panel.SetActive(false);
			// Dialogs ran before this, so the panels made here are later siblings and would draw
			// over the dialog and tooltip. Moving those two last puts them on top again.
			ui.confirmDialog.transform.SetAsLastSibling();
			canvas.GetComponent<TooltipManager>().tooltip.transform.SetAsLastSibling();
		}

		/// <summary>
		/// Makes a full 1280 by 720 area at the canvas centre and registers it with UIState under
		/// the state that shows it.
		/// </summary>
		static RectTransform Panel(string name, Canvas canvas, UIState ui, UIState.State state)
		{
			var panel = UI(name, canvas.transform, 0f, 0f, 1280f, 720f);
			ui.panels.Add(new UIState.StatePanel { state = state, panel = panel.gameObject });
			return panel;
		}

		/// <summary>A row of buttons named "Button LABEL", the first at (x, y), each calling its action (none: the script adds its own listener).</summary>
		static Button[] Row(Transform parent, float x, float y, params (string label, UnityAction call)[] buttons)
		{
			// Button i sits at x + 110i, so the buttons are laid out left to right at a fixed
			// step.
			var made = new Button[buttons.Length];
			for (int i = 0; i < buttons.Length; i++)
			{
				made[i] = Button("Button " + buttons[i].label, parent, buttons[i].label, x + 110f * i, y);
				// A null action leaves the button with no listener, for scripts that attach their
				// own.
				if (buttons[i].call != null)
					made[i].onClick.AddListener(buttons[i].call);
			}
			return made;
		}

		/// <summary>
		/// With no parent it builds a prefab object instead, as Effects does for EffectsGUI's
		/// toggle template.
		/// </summary>
		static Toggle Toggle(string name, Transform parent, string label, float x = 0f, float y = 0f)
		{
			var rt = parent ? UI(name, parent, x, y, 160f, 30f) : (RectTransform)Host.CreatePrefab(name, true).transform;
			// The size is set again because the prefab path does not go through UI and would keep
			// the default size.
			rt.sizeDelta = new Vector2(160f, 30f);
			rt.gameObject.AddComponent<Image>();
			Label("Label", rt, label, 0f, 0f, 160f, 30f);
			return rt.gameObject.AddComponent<Toggle>();
		}

		/// <summary>
		/// The text component spans the whole field width, so typed text uses the full box.
		/// </summary>
		static TMP_InputField Field(string name, Transform parent, float x, float y, float w = 200f)
		{
			var field = UI<Image>(name, parent, x, y, w, 30f).gameObject.AddComponent<TMP_InputField>();
			field.textComponent = Label("Text", field.transform, "", 0f, 0f, w, 30f);
			return field;
		}

		/// <summary>
		/// The label is 100 wide and centred 130 left of the slider, so it spans x-180 to x-80. The
		/// 160-wide slider spans x-80 to x+80, so the label ends where the slider starts.
		/// </summary>
		static Slider LabelledSlider(string name, Transform parent, string label, float x, float y, UnityAction<float> call)
		{
			Label(name + " Label", parent, label, x - 130f, y);
			var slider = Slider(name, parent, x, y);
			slider.onValueChanged.AddListener(call);
			return slider;
		}

		/// <summary>A list item (search result, template, save slot): a button with a thumbnail drawn by a WebPAnimator, a loading sign, a label.</summary>
		static AssetListItem Item(GameObject go, string label, bool delete = false)
		{
			// The Image is added before the Button, so the button has a graphic on the same object
			// to receive clicks.
			go.AddComponent<Image>();
			var item = go.AddComponent<AssetListItem>();
			item.button = go.AddComponent<Button>();
			item.thumbnail = UI<RawImage>("Image", go.transform, 0f, 0f, 100f, 100f);
			item.webpAnimator = item.thumbnail.gameObject.AddComponent<WebPAnimator>();
			item.webpAnimator._targetComponent = item.thumbnail;
			var loading = UI<Image>("Loading", go.transform, 0f, 0f, 20f, 20f);
			item.loading = loading.gameObject;
			var text = Label("Label", go.transform, label, 0f, -45f);
			// The thumbnail, loading sign and label ignore raycasts so that clicks over them reach
			// the item's own button.
			item.thumbnail.raycastTarget = loading.raycastTarget = text.raycastTarget = false;
			item.loading.SetActive(false);
			if (delete)
				item.deleteButton = Button("Button Delete", go.transform, "x", 45f, 45f, 20f, 20f);
			return item;
		}

		static GameObject ItemPrefab(string name, string label = "", bool delete = false)
		{
			return Item(Host.CreatePrefab(name, true), label, delete).gameObject;
		}

		/// <summary>Slot placeholders, cols by rows, step apart, under a new parent.</summary>
		static RectTransform Slots(string name, Transform parent, float x, float y, int cols, int rows, float step, float size)
		{
			// The parent is sized to the whole grid, cols*step by rows*step.
			var slots = UI(name, parent, x, y, cols * step, rows * step);
			for (int r = 0; r < rows; r++)
				for (int c = 0; c < cols; c++)
					UI("Slot " + (r * cols + c + 1), slots, (c - (cols - 1) / 2f) * step, ((rows - 1) / 2f - r) * step, size, size);
			return slots;
		}

		static void Templates(RectTransform panel)
		{
			var list = panel.gameObject.AddComponent<TemplateList>();
			list.ItemPrefab = ItemPrefab("Template");
			// One row of four slots, 180 apart, for the template items.
			list.ItemParent = new Transform[] { Slots("Templates", panel, 0f, 60f, 4, 1, 180f, 160f) };
			// The random start button is an item built on a plain UI object, so it has a thumbnail
			// like the templates.
			list.startRandomButton = Item(UI("Button Random", panel, 0f, -150f, 100f, 60f).gameObject, "Random");
			list.startEmptyButton = Button("Button Start Empty", panel, "Start Empty", -150f, -150f);
			list.backButton = Button("Button Back", panel, "Back", 150f, -150f);
		}

		static void Browser(RectTransform panel, UIState ui, UnityAction back)
		{
			var b = panel.gameObject.AddComponent<SceneBrowser>();
			b.OnLoadTimeline = ui.OnLoadTimeline;
			b.ItemParent = UI("Scenes", panel, 0f, 0f, 800f, 400f);
			var details = UI("Scene Details", panel, 0f, 0f, 400f, 300f);
			b.SceneDetailsPopup = details.gameObject;
			b.SceneDetailsThumbnail = UI<RawImage>("Thumbnail", details, 0f, 40f, 200f, 150f);
			b.SceneDetailsEditOrViewButton = Button("Button Open", details, "Open", -60f, -100f);
			b.SceneDetailsClose = Button("Button Close", details, "Close", 60f, -100f);
			// Eight buttons from -385 run to 385. Edit, Fullscreen, Link and Report get no
			// listener here; the five buttons from Edit to Credits are handed to SceneBrowser by
			// index below.
			var row = Row(panel, -385f, -280f, ("Older", b.NextOlderScene), ("Newer", b.PrevNewerScene), ("Edit", null), ("Fullscreen", null),
				("Link", null), ("Report", null), ("Credits", Analytics.UsedButtonBrowseCredits), ("Back", back));
			(b.ButtonEdit, b.ButtonFullscreen, b.ButtonURL, b.ButtonReport, b.ButtonCredits) = (row[2], row[3], row[4], row[5], row[6]);
			// Each popup is hidden at first and has a Close button that calls ClosePopups.
			RectTransform Dialog(string name)
			{
				var d = UI(name, panel, 0f, 0f, 400f, 200f);
				Row(d, 140f, -70f, ("Close", b.ClosePopups));
				d.gameObject.SetActive(false);
				return d;
			}
			var link = Dialog("Link Dialog");
			b.linkDialog = link.gameObject;
			b.linkInputField = Field("Link", link, 0f, 50f, 360f);
			b.OpenLinkButton = Button("Button Open Link", link, "Open", -140f, 0f);
			b.OpenCodeEnterButton = Button("Button Enter Code", link, "Enter Code", -30f, 0f);
			b.linkClipboardMessage = Label("Copied", link, "Copied!", 100f, 0f);
			var code = Dialog("Code Dialog");
			b.codeDialog = code.gameObject;
			b.codeInputField = Field("Code", code, 0f, 50f);
			b.AcceptCodeButton = Button("Button Accept", code, "OK", 0f, 0f);
			var credits = Dialog("Credits Dialog");
			b.creditsDialog = credits.gameObject;
			b.creditsText = Label("Text", credits, "", 0f, 30f, 380f, 120f);
			b.noResultsDialog = Label("No Results", panel, "No scenes", 0f, 100f).gameObject;
			b.loadingGroup = UI<CanvasGroup>("Loading", panel, 0f, 150f);
			// The details popup is hidden only after its children are built.
			details.gameObject.SetActive(false);
		}

		/// <summary>The search panel of the depth photo, background, sticker and word tabs.</summary>
		static GameObject Search(RectTransform editing, UIState ui)
		{
			var panel = UI("Search", editing, 0f, 0f, 1280f, 600f);
			// The SearchManager is stored on UIState here. BuildDeviceMain reads
			// ui.searchManager's depth sidebar after AddPanels returns, so this must run first.
			var sm = ui.searchManager = panel.gameObject.AddComponent<SearchManager>();
			var list = sm.gifList = panel.gameObject.AddComponent<GIFList>();
			sm.gifySearch = panel.gameObject.AddComponent<GIFYSearch>();
			sm.header = (TextMeshProUGUI)Label("Header", panel, "", 0f, 270f, 400f);
			var bar = UI("Search Bar", panel, 0f, 220f, 600f, 80f);
			sm.searchBar = bar.gameObject;
			sm.inputField = Field("Input Field", bar, -150f, 15f, 260f);
			(sm.doSearchButton, sm.randomSearchButton) = (Button("Button Search", bar, "Search", 60f, 15f), Button("Button Random", bar, "Random", 170f, 15f));
			var suggestions = new TextMeshProUGUI[3];
			// Each suggestion button searches its own label's text as it reads at click time. The
			// per-iteration `text` local keeps each listener on its own label.
			for (int i = 0; i < 3; i++)
			{
				var button = Button("Button Suggestion " + (i + 1), bar, "", -200f + 110f * i, -25f);
				suggestions[i] = (TextMeshProUGUI)button.GetComponentInChildren<TMP_Text>();
				var text = suggestions[i];
				button.onClick.AddListener(() => sm.Search(text.text, 0));
			}
			(sm.suggestion1, sm.suggestion2, sm.suggestion3) = (suggestions[0], suggestions[1], suggestions[2]);
			sm.localFilesButton = Button("Button Local Files", panel, "Local Files", 370f, 235f);
			sm.previousResultsButton = Button("Button Previous", panel, "<", -500f, 20f, 40f, 40f);
			sm.nextResultsButton = Button("Button Next", panel, ">", 500f, 20f, 40f, 40f);
			sm.giphyLogo = UI<Image>("Giphy Logo", panel, 520f, 270f, 120f, 30f).gameObject;
			sm.noResults = Label("No Results", panel, "No results", 0f, 20f).gameObject;

			var results = Slots("Results", panel, 0f, 20f, 4, 2, 150f, 130f);
			list.ItemParent = new Transform[] { results };
			list.ThumbnailsGroup = results.gameObject.AddComponent<CanvasGroup>();
			list.ItemPrefab = ItemPrefab("Item", "", true);
			list.NewItemPrefab = ItemPrefab("New Photo", "New Photo");
			// CreatePrefab makes the root and the label is its child, so going back up through the
			// label's parent stores the whole prefab.
			list.addedToScenePopup = Label("Added", Host.CreatePrefab("Added", true).transform, "Added!").transform.parent.gameObject;
			var previews = UI("Previews", panel, 0f, -200f, 1280f, 200f);
			list.PreviewsParent = previews.gameObject;
			WebPAnimator Preview(string name, Transform parent, float x)
			{
				var image = UI<RawImage>(name, parent, x, 0f, 180f, 180f);
				image.raycastTarget = false;
				var animator = image.gameObject.AddComponent<WebPAnimator>();
				animator._targetComponent = image;
				return animator;
			}
			list.previewPropAnimator = Preview("Sticker Preview", previews, -300f);
			// The background preview is nested in its own 200 by 200 frame at x 300, and the
			// animator sits at that frame's centre.
			list.previewBackgroundAnimator = Preview("Animator", UI("Background Preview", previews, 300f, 0f, 200f, 200f), 0f);

			var side = UI("Depth Sidebar", panel, 540f, -120f, 200f, 200f);
			sm.rgbdSettingsSidebar = side.gameObject;
			// The float argument is ignored. Any of the three sliders sends one op carrying all
			// three sliders' current values.
			void Send(float _) => UIState.Do(UIState.Op.ChangeRGBDImageParams, new UIState.Ops.ChangeRGBDImageParams { depthiness = ui.depthSlider.value, cutoffPoint = ui.cutoffSlider.value, focus = ui.focusSlider.value });
			(ui.depthSlider, ui.cutoffSlider, ui.focusSlider) = (LabelledSlider("Slider Depth", side, "Depth", 0f, 60f, Send), LabelledSlider("Slider Cutoff", side, "Cutoff", 0f, 20f, Send), LabelledSlider("Slider Focus", side, "Focus", 0f, -20f, Send));
			// RGBDImages is added by BuildDeviceMain before AddPanels runs. In the 2D UI app none
			// is found, and the photo buttons are left out.
			var rgbd = Object.FindObjectOfType<RGBDImages>();
			if (rgbd)
				Row(side, -55f, -70f, ("Previous Photo", () => rgbd.SwitchImages(-1)), ("Next Photo", () => rgbd.SwitchImages(1)));
			return panel.gameObject;
		}

		/// <summary>The effects tab: EffectsGUI's three toggle groups; in the device app SetDesign's controls and Randomize.</summary>
		static GameObject Effects(RectTransform editing, Canvas canvas)
		{
			var fx = UI<EffectsGUI>("Effects", editing, 0f, 0f, 1280f, 600f);
			// A null parent makes this toggle a prefab, the template EffectsGUI is given.
			fx.prefabToggle = Toggle("Toggle", null, "");
			var groups = new ToggleGroup[3];
			string[] names = { "Lighting", "Backdrops", "Filters" };
			for (int i = 0; i < 3; i++)
			{
				Label(names[i] + " Label", fx.transform, names[i], -300f + 300f * i, 240f);
				// The three groups sit at x -300, 0 and 300 under labels 40 units higher.
				groups[i] = UI<ToggleGroup>(names[i], fx.transform, -300f + 300f * i, 200f, 160f, 30f);
				// Letting a group switch off allows no toggle in it to be on.
				groups[i].allowSwitchOff = true;
				groups[i].gameObject.AddComponent<Column>();
			}
			(fx.groupLighting, fx.groupBackdrops, fx.groupFilters) = (groups[0], groups[1], groups[2]);
			// SetDesign exists only where BuildSet ran, which in the device app is before
			// AddPanels.
			var set = Object.FindObjectOfType<SetDesign>();
			if (set)
			{
				// BuildSet made these controls directly on the canvas. They are moved into the
				// effects tab, keeping their local layout, and then placed 180 below its centre.
				var controls = (RectTransform)canvas.transform.Find("Set Design Controls");
				controls.SetParent(fx.transform, false);
				controls.anchoredPosition = new Vector2(0f, -180f);
				foreach (var b in new[] { set.buttonNextStage, set.buttonNextLightingSetup, set.buttonNextEffect, set.buttonNextColorScheme })
					b.gameObject.AddComponent<ButtonOtherClicks>().RightClickAlsoClicks = true;
				// Randomize goes at the left end of the set controls, left of the Backdrop button
				// at -300.
				Row(controls, -420f, 0f, ("Randomize", set.Randomize));
			}
			return fx.gameObject;
		}

		static GameObject Settings(RectTransform editing)
		{
			var panel = UI<SettingsPopup>("Settings", editing, 0f, 0f, 1280f, 600f);
			panel.removeMeshEdgesToggle = Toggle("Toggle Remove Mesh Edges", panel.transform, "Remove mesh edges", 0f, 150f);
			panel.lowQualityGraphicsTogggle = Toggle("Toggle Low Quality", panel.transform, "Low quality graphics", 0f, 110f);
			Label("Video Length Label", panel.transform, "Video length (s)", -110f, 70f);
			panel.videoDurationInput = Field("Video Length", panel.transform, 50f, 70f, 100f);
			panel.developerSettings = UI("Developer Settings", panel.transform, 0f, 0f, 300f, 60f);
			panel.enableVerboseLogging = Button("Button Verbose Logging", panel.developerSettings, "Verbose logging", 0f, 0f, 160f);
			return panel.gameObject;
		}

		static void SaveLoad(RectTransform editing)
		{
			var popup = UI<SaveLoadPopup>("Save Load", editing, 0f, 0f, 700f, 300f);
			(popup.SaveText, popup.LoadText) = ("Save to a slot", "Load a slot");
			popup.PopupHeaderText = (TextMeshProUGUI)Label("Header", popup.transform, "", 0f, 120f, 300f);
			popup.ThumbnailParent = Slots("Slots", popup.transform, 0f, 0f, 4, 1, 150f, 130f);
			foreach (Transform slot in popup.ThumbnailParent)
				Item(slot.gameObject, "");
			// The two 30-wide arrows sit at -330 and 330, just outside the four-slot grid, which
			// spans -300 to 300.
			popup.PrevButton = Button("Button Previous", popup.transform, "<", -330f, 0f, 30f).gameObject;
			popup.NextButton = Button("Button Next", popup.transform, ">", 330f, 0f, 30f).gameObject;
			// Each arrow moves the slot pages one step back or forward.
			popup.PrevButton.GetComponent<Button>().onClick.AddListener(() => popup.Paginate(-1));
			popup.NextButton.GetComponent<Button>().onClick.AddListener(() => popup.Paginate(1));
			Row(popup.transform, 0f, -120f, ("Close", popup.Close));
			// Save and Load sit on the tab row's line at y 320, right of the last tab at 275.
			Row(editing, 450f, 320f, ("Save", popup.OpenSaveScreen), ("Load", popup.OpenLoadScreen));
			// The popup starts hidden until Save or Load opens it.
			popup.gameObject.SetActive(false);
		}
	}

	/// <summary>Stands for the scene's vertical layout group: the children top down, in order.</summary>
	public class Column : MonoBehaviour
	{
		/// <summary>
		/// Children are repositioned every frame, so toggles added later are stacked too. Child i
		/// goes to y = -34i, for example the third at -68, which leaves 4 units between 30-tall
		/// toggles.
		/// </summary>
		void LateUpdate()
		{
			int i = 0;
			foreach (Transform child in transform)
				((RectTransform)child).anchoredPosition = new Vector2(0f, -34f * i++);
		}
	}
}
