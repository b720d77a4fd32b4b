/*
 * Turns each template JSON file into a clickable thumbnail placed on a slot laid out in the
 * editor. On the first enable it records the local position and size of every child under
 * ItemParent as a slot, sorts the slots, destroys those placeholders and builds one prefab item
 * per loaded template; later enables only move items back onto their slots. Hovering an item or
 * the random button loads that timeline onto the shared TimelineStage as a preview, and leaving
 * clears it. A click loads the template with undo state and switches UIState to Editing, while
 * button listeners are added in OnEnable and removed in OnDisable.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama
{
	public class TemplateList : MonoBehaviour
	{
		public GameObject    ItemPrefab;
		public Transform[]   ItemParent;
		public Button        startEmptyButton;
		public AssetListItem startRandomButton;
		public Button        backButton;
		
		public bool destroyChildrenOnStart = true;

		private TimelineStage stage;
		private string[] urls;
		private float[]       aspects;
		private AssetListItem[] items;
		private Timeline[]      timelines;
		private UIState         uiState;
		private bool            initialized;

		private string[] templates;

		/// <summary>
		/// Built once in OnEnable; index i of items, urls, aspects and timelines pairs with slot i.
		/// </summary>
		private List<ResultSlot> resultSlots = new List<ResultSlot>();

		internal struct ResultSlot {
			internal Transform itemParent;
			internal Vector3   pos;
			internal Vector2   size;
		}

		private void OnEnable() {
			if (!initialized) {
				uiState = FindObjectOfType<UIState>();

				if (stage == null)
					stage = FindObjectOfType<TimelineStage>();

				// Slots are gathered before the placeholders are destroyed. The sort below orders
				// them by y*10000 - x, descending: at y=100, x=-200 gives 1000200 and x=200 gives
				// 999800, so a row reads left to right and higher rows come first.
				foreach (var itemParent in ItemParent) {
					foreach (Transform child in itemParent) {
						resultSlots.Add(
						                new ResultSlot {	
							                               	itemParent = itemParent,
							                               	pos      = child.localPosition,	
							                               	size     = child.GetComponent<RectTransform>().sizeDelta
						                               });
					}
				}

				// order the results by top-down then by left-right
				resultSlots = resultSlots.OrderByDescending(s => s.pos.y * 10000 - s.pos.x).ToList();

				if (destroyChildrenOnStart) {
					// destroy children that were configured in the editor
					foreach (var itemParent in ItemParent) {
						TransformUtils.DestroyAllChildren(itemParent);
					}
				}

				CreateThumbnails();
				initialized = true;
			} else {
				// Items keep their indices, so each one returns to the slot with the same index.
				RestorePositions();
			}

			startEmptyButton.onClick.AddListener(() => uiState.EditNewScene());
			// randomTemplateI is the index last previewed while hovering, so a click starts the
			// template that was on screen.
			startRandomButton.button.onClick.AddListener(() => OnGIFClicked(randomTemplateI));
			startRandomButton.DidPointerEnter += OnRandomHover;
			startRandomButton.DidPointerExit += OnRandomHoverExit;
			
			backButton.onClick.AddListener(() => uiState.ChangeState(UIState.State.Title, false));

			ClearPreview();
		}

		private void OnDisable() {
			startEmptyButton.onClick.RemoveAllListeners();
			startRandomButton.button.onClick.RemoveAllListeners();
			startRandomButton.DidPointerEnter -= OnRandomHover;
			startRandomButton.DidPointerExit -= OnRandomHoverExit;
			backButton.onClick.RemoveAllListeners();
		}

		private bool hoveringRandom = false;
		private int  randomTemplateI;
		public  int  randomSkipFrame = 3;
		
		private float randomCounter = 0;

		void Update() {
			
			if (hoveringRandom) {
				randomCounter++;
				// With randomSkipFrame 3 the counter reaches 4 before it resets, so the preview
				// switches on every fourth frame while the pointer stays over the random button.
				if (randomCounter > randomSkipFrame) {
					randomCounter       = 0;
					randomTemplateI     = RandomLoadedTemplate();
					ShowPreview(randomTemplateI);
				}
			}
		}

		private void OnDestroy() {
			if (items != null) {
				foreach (var item in items) {
					Button button = item ? item.button : null;
					if (button) {
						button.onClick.RemoveAllListeners();

						if (button.gameObject) {
							var pointerEvents = button.gameObject.GetComponent<PointerEvents>();
							if (pointerEvents != null) {
								// PointerDown is cleared along with the click listeners of each
								// item, which OnDisable does not touch.
								pointerEvents.PointerDown = null;
							}
						}
					}
				}
			}
		}

		void OnRandomHover() {
			hoveringRandom  = true;
			randomTemplateI = RandomLoadedTemplate();
			ShowPreview(randomTemplateI);
		}

		/// <summary>
		/// An index picked at random among the templates that loaded.
		/// </summary>
		int RandomLoadedTemplate() {
			// Only indices with a parsed timeline are offered, so failed files and templates past
			// the slot count are never picked.
			return ArrayUtils.Pick(Enumerable.Range(0, timelines.Length).Where(i => timelines[i] != null).ToArray());
		}

		void OnRandomHoverExit() {
			hoveringRandom = false;
			ClearPreview();
		}

		void OnGIFClicked(int n) {
			Analytics.ChoseTemplate(urls[n]);
			stage.LoadTimelineAndSaveUndoState(timelines[n]);
			uiState.ChangeState(UIState.State.Editing, false);
		}

		void ShowPreview(int n) {
			stage.LoadTimeline(timelines[n], false, false, null, true);
		}

		void ClearPreview() {
			stage.StartNewTimeline();
		}

		int lastHovered = -1;

		void OnGIFHover(int n) {
			lastHovered = n;
			ShowPreview(n);
		}

		void OnGIFHoverExit(int n) {
			// An exit from an earlier item that arrives after entering a new one leaves the new
			// one recorded and previewed.
			if (n == lastHovered) {
				lastHovered = -1;
				ClearPreview();
			}
		}

		void CreateThumbnails() {
			// destroy children that were loaded programmatically
			foreach (var itemParent in ItemParent) {
				TransformUtils.DestroyAllChildren(itemParent);
			}

			templates = Directory.GetFiles(TimelineStage.PathToTemplates(), "*.json");
			if (templates.Length == 0) {
				Debug.LogError("No templates found");
				enabled = false;
			}

			urls     = new string[templates.Length];
			aspects  = new float[templates.Length];
			items    = new AssetListItem[templates.Length];
			timelines = new Timeline[templates.Length];

			// Templates beyond the number of slots stay null in timelines and get no item.
			for (var i = 0; i < Mathf.Min(templates.Length, resultSlots.Count); i++) {
				Timeline t = null;
				try {
					t = TimelineSerialization.FromJSON(File.ReadAllText(templates[i]));
				} catch (System.Exception e) {
					Debug.LogException(e);
				}
				// A file that fails to read or parse stays null here, leaving items[i] and urls[i]
				// empty and its slot unused.
				timelines[i] = t;
				if (t != null) {
	
					// The for variable is shared across iterations, so each closure below captures
					// this copy; capturing i would see its final value.
					var n = i;

					// create the item
					var resultSlot = resultSlots[i];
					var it         = Instantiate<GameObject>(ItemPrefab, resultSlot.itemParent);
					it.transform.localPosition = resultSlot.pos;
 					it.GetComponent<RectTransform>().sizeDelta = resultSlot.size;
	
					var item = items[i] = it.GetComponent<AssetListItem>();

					item.button.onClick.AddListener(() => OnGIFClicked(n));
					item.DidPointerEnter += () => OnGIFHover(n);
					item.DidPointerExit += () => OnGIFHoverExit(n);
					item.SetDraggable(false);
	
					float aspect;
					var url = urls[i] = t.GetMainProp(out aspect).videoURL;
					aspects[i] = aspect;
					item.SetAspect(aspect);
					item.SetWebPURL(url);
				}
			}
		}

		/// <summary>
		/// Only slot position and size are reapplied; indices that never got an item are skipped.
		/// </summary>
		private void RestorePositions() {
			if (items == null)
				return;
			for (int i = 0; i < items.Length; i++) {
				var item = items[i];
				if (item == null)
					continue;
				if (i < resultSlots.Count) {
					var resultSlot = resultSlots[i];
					item.transform.localPosition = resultSlot.pos;
					item.GetComponent<RectTransform>().sizeDelta = resultSlot.size;
				}
			}
		}
	}
} // end Diorama
