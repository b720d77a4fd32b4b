using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Diorama
{
	/// <summary>
	/// A question with up to two buttons. A button whose label is null is hidden; a button without
	/// a callback just hides the dialog.
	/// </summary>
	public class ConfirmDialog : MonoBehaviour
	{
		public TMP_Text message;
		public Button cancelButton, yesButton;

		public void Show(string text, string cancel = null, Action cancelCallback = null, string yes = null, Action yesCallback = null)
		{
			message.text = text;
			SetUp(cancelButton, cancel, cancelCallback);
			SetUp(yesButton, yes, yesCallback);
			gameObject.SetActive(true);
		}

		void SetUp(Button button, string label, Action callback)
		{
			button.gameObject.SetActive(label != null);
			button.GetComponentInChildren<TMP_Text>(true).text = label;
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => (callback ?? Hide)());
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Fullscreen shows the stage alone: the UI fades out and every object carrying
	/// HideOnFullscreen is hidden until fullscreen ends.
	/// </summary>
	public class FadeOutUI : MonoBehaviour
	{
		public CanvasGroup ui;
		public Action<bool> OnFullscreenModeChange;
		readonly List<GameObject> hidden = new List<GameObject>();

		public bool fullscreen { get; private set; }

		/// <summary>
		/// With force the change is applied and announced even when the mode is already set.
		/// </summary>
		public void SetFullscreen(bool fullscreen, bool force = false)
		{
			if (fullscreen == this.fullscreen && !force)
				return;
			this.fullscreen = fullscreen;
			if (ui)
			{
				ui.alpha = fullscreen ? 0f : 1f;
				ui.blocksRaycasts = !fullscreen;
			}
			if (fullscreen)
			{
				foreach (var h in FindObjectsOfType<HideOnFullscreen>())
				{
					hidden.Add(h.gameObject);
					h.gameObject.SetActive(false);
				}
			}
			else
			{
				foreach (var go in hidden.Where(go => go))
					go.SetActive(true);
				hidden.Clear();
			}
			OnFullscreenModeChange?.Invoke(fullscreen);
		}

		/// <summary>
		/// Fullscreen asked for by the user (the scene browser's button); Escape ends it.
		/// </summary>
		public void ForceFullscreen()
		{
			SetFullscreen(true, true);
			forced = true;
		}

		bool forced;

		void Update()
		{
			if (forced && Input.GetKeyDown(KeyCode.Escape))
			{
				forced = false;
				SetFullscreen(false);
			}
		}
	}

	/// <summary>
	/// Whether the pointer is over this object or one of its children, UI or 3D.
	/// </summary>
	public class HoverGroup : MonoBehaviour
	{
		static readonly List<RaycastResult> hits = new List<RaycastResult>();

		public bool MouseIsHoveringOver
		{
			get
			{
				CustomInputModule.RaycastMouse(hits);
				return hits.Any(h => h.gameObject && h.gameObject.transform.IsChildOf(transform));
			}
		}
	}

	/// <summary>
	/// The camera that UI events are seen through: the one on the object carrying EventCameraMarker.
	/// </summary>
	public class FindEventCamera : MonoBehaviour
	{
		public Camera cam
		{
			get
			{
				var marker = FindObjectOfType<EventCameraMarker>();
				return marker ? marker.GetComponent<Camera>() : null;
			}
		}
	}

	/// <summary>
	/// One tooltip for the whole app, shown with a text for a while.
	/// </summary>
	public class TooltipManager : MonoBehaviour
	{
		public GameObject tooltip;
		public TMP_Text label;
		float hideAt;

		public static TooltipManager Instance { get; private set; }

		void OnEnable()
		{
			Instance = this;
		}

		public void ShowTooltipFor(string text, float seconds)
		{
			label.text = text;
			tooltip.SetActive(true);
			hideAt = Time.unscaledTime + seconds;
		}

		public void Hide()
		{
			tooltip.SetActive(false);
		}

		void Update()
		{
			if (tooltip.activeSelf && Time.unscaledTime >= hideAt)
				Hide();
		}
	}

	/// <summary>
	/// Shows its text in the tooltip while the pointer is over the object.
	/// </summary>
	public class ShowTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public string text;

		public void OnPointerEnter(PointerEventData eventData)
		{
			TooltipManager.Instance?.ShowTooltipFor(text, Mathf.Infinity);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			TooltipManager.Instance?.Hide();
		}
	}

	/// <summary>
	/// A UI border drawn with a shadow; colors[1] is the line colour.
	/// </summary>
	public class ShadowCastingUI : MonoBehaviour
	{
		public Color[] colors = { Color.black, Color.white };
	}

	/// <summary>
	/// A renderer of the set (the backdrop or the floor) that SetDesign colours and textures.
	/// </summary>
	public class BackdropElement : MonoBehaviour
	{
		public enum Type
		{
			Backdrop,
			Floor
		}

		public Type type;
		public bool useCustomUVs;
		public Vector4 uvs = new Vector4(1f, 1f, 0f, 0f);
		MaterialPropertyBlock block;

		void Apply(Action<MaterialPropertyBlock> change)
		{
			var r = GetComponent<Renderer>();
			block = block ?? new MaterialPropertyBlock();
			r.GetPropertyBlock(block);
			change(block);
			r.SetPropertyBlock(block);
		}

		public void SetColor(string property, Color color)
		{
			Apply(b => b.SetColor(property, color));
		}

		public void SetTexture(string property, Texture2D texture, Vector2 tiling, Vector2 offset)
		{
			Apply(b => {
				if (texture)
					b.SetTexture(property, texture);
				b.SetVector(property + "_ST", new Vector4(tiling.x, tiling.y, offset.x, offset.y));
			});
		}
	}
}
