// Stand-in for the Unity engine: UnityEngine.UI controls (Graphic, Text, Selectable, Button, Toggle,
// ToggleGroup, Slider, InputField), the GraphicRaycaster, CanvasScaler and AspectRatioFitter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class Graphic : UIBehaviour
	{
		[SerializeField] Color m_Color = Color.white;

		public virtual Color color
		{
			get { return m_Color; }
			set { m_Color = value; }
		}

		public virtual bool raycastTarget { get; set; } = true;

		public RectTransform rectTransform
		{
			get { return transform as RectTransform; }
		}

		/// <summary>The nearest enabled canvas above it.</summary>
		public Canvas canvas
		{
			get { return GetComponentsInParent<Canvas>().FirstOrDefault(c => c.enabled); }
		}

		/// <summary>Hit by a point inside its rectangle unless a canvas group above blocks raycasts.</summary>
		public virtual bool Raycast(Vector2 sp, Camera eventCamera)
		{
			// sp and eventCamera go unused and no ICanvasRaycastFilter on the object or its
			// parents is asked, so a Mask or RectMask2D never rejects a point here, unlike Unity's
			// Graphic.Raycast.
			return isActiveAndEnabled && CanvasGroup.BlocksRaycasts(gameObject);
		}

		internal override string DumpInfo()
		{
			return color == Color.white ? null : "color=" + color;
		}
	}

	public abstract class MaskableGraphic : Graphic
	{
	}

	public class Text : MaskableGraphic
	{
		[SerializeField] string m_Text = "";

		public virtual string text
		{
			get { return m_Text; }
			set { m_Text = value ?? ""; }
		}

		internal override string DumpInfo()
		{
			return "text=\"" + m_Text + "\"";
		}
	}

	/// <summary>Raycasts the graphics of its canvas: those whose rectangle holds the pointer, topmost (drawn last) first.</summary>
	[RequireComponent(typeof(Canvas))]
	public class GraphicRaycaster : BaseRaycaster
	{
		public bool ignoreReversedGraphics { get; set; } = true;

		Canvas Canvas
		{
			get { return GetComponent<Canvas>(); }
		}

		public override Camera eventCamera
		{
			get
			{
				var c = Canvas;
				if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null))
					return null;
				return c.worldCamera != null ? c.worldCamera : Camera.main;
			}
		}

		public override int sortOrderPriority
		{
			get { return Canvas != null && Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? Canvas.sortingOrder : base.sortOrderPriority; }
		}

		public override int renderOrderPriority
		{
			// For a ScreenSpaceOverlay canvas this gives its sortingOrder, where Unity's
			// GraphicRaycaster gives the root canvas's renderOrder.
			get { return sortOrderPriority; }
		}

		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			var canvas = Canvas;
			if (canvas == null || !canvas.isActiveAndEnabled)
				return;
			canvas.rootCanvas.Fit();
			var cam = eventCamera;
			var pos = eventData.position;
			if (cam != null && !cam.pixelRect.Contains(pos))
				return;
			var ray = cam != null ? cam.ScreenPointToRay(pos) : new Ray(new Vector3(pos.x, pos.y, -1f), Vector3.forward);
			var all = canvas.GetComponentsInChildren<Graphic>();
			var hits = new List<RaycastResult>();
			for (int depth = 0; depth < all.Length; depth++)
			{
				var g = all[depth];
				if (!g.raycastTarget || g.canvas != canvas || !RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam) || !g.Raycast(pos, cam))
					continue;
				float distance = 0f;
				// Reversed graphics are skipped only when there is a camera here; Unity also skips
				// them without one, testing their forward against world forward.
				if (cam != null)
				{
					var t = g.transform;
					if (ignoreReversedGraphics && Vector3.Dot(cam.transform.forward, t.forward) <= 0f)
						continue;
					distance = Vector3.Dot(t.forward, t.position - ray.origin) / Vector3.Dot(t.forward, ray.direction);
					if (distance < 0f)
						continue;
				}
				hits.Add(new RaycastResult
				{
					gameObject = g.gameObject,
					module = this,
					distance = distance,
					depth = depth,
					sortingOrder = canvas.sortingOrder,
					screenPosition = pos,
					worldPosition = ray.GetPoint(distance),
					worldNormal = -g.transform.forward
				});
			}
			foreach (var h in hits.OrderByDescending(h => h.depth))
			{
				var r = h;
				r.index = resultAppendList.Count;
				resultAppendList.Add(r);
			}
		}
	}

	public class CanvasScaler : UIBehaviour
	{
		public float scaleFactor { get; set; } = 1f;
		public float referencePixelsPerUnit { get; set; } = 100f;

		internal float ScaleFor(RenderMode mode)
		{
			return mode == RenderMode.WorldSpace ? 1f : scaleFactor;
		}
	}

	/// <summary>Sizes its RectTransform to the aspect ratio, as its mode says.</summary>
	[RequireComponent(typeof(RectTransform))]
	public class AspectRatioFitter : UIBehaviour
	{
		public enum AspectMode
		{
			None = 0,
			WidthControlsHeight = 1,
			HeightControlsWidth = 2,
			FitInParent = 3,
			EnvelopeParent = 4
		}

		AspectMode m_AspectMode = AspectMode.None;
		float m_AspectRatio = 1f;

		public float aspectRatio
		{
			get { return m_AspectRatio; }
			set { m_AspectRatio = value; Fit(); }
		}

		protected virtual void OnEnable()
		{
			Fit();
		}

		/// <summary>
		/// Called only from OnEnable and the aspectRatio setter; Unity's AspectRatioFitter also
		/// refits when the rectangle's size changes.
		/// </summary>
		void Fit()
		{
			var rt = transform as RectTransform;
			if (rt == null || !isActiveAndEnabled || m_AspectRatio <= 0f)
				return;
			var size = rt.rect.size;
			switch (m_AspectMode)
			{
				case AspectMode.WidthControlsHeight:
					rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.x / m_AspectRatio);
					break;
				case AspectMode.HeightControlsWidth:
					rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.y * m_AspectRatio);
					break;
				case AspectMode.FitInParent:
				case AspectMode.EnvelopeParent:
					var parent = rt.parent as RectTransform;
					if (parent == null)
						break;
					var p = parent.rect.size;
					var wanted = new Vector2(p.y * m_AspectRatio, p.y);
					if ((wanted.x > p.x) == (m_AspectMode == AspectMode.FitInParent))
						wanted = new Vector2(p.x, p.x / m_AspectRatio);
					rt.anchorMin = Vector2.zero;
					rt.anchorMax = Vector2.one;
					rt.anchoredPosition = Vector2.zero;
					rt.sizeDelta = wanted - p;
					break;
			}
		}

		internal override string DumpInfo()
		{
			return m_AspectMode + " " + m_AspectRatio.ToString("0.###", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>A control the pointer and keyboard can select; interactable unless it or a canvas group above says not.</summary>
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		bool m_Interactable = true;

		public bool interactable
		{
			get { return m_Interactable; }
			set
			{
				m_Interactable = value;
				var es = EventSystem.current;
				if (!value && es != null && es.currentSelectedGameObject == gameObject)
					es.SetSelectedGameObject(null);
			}
		}

		public virtual bool IsInteractable()
		{
			return m_Interactable && CanvasGroup.AllowsInteraction(gameObject);
		}

		internal bool Usable
		{
			get { return IsActive() && IsInteractable(); }
		}

		public virtual void Select()
		{
			var es = EventSystem.current;
			if (es == null || es.alreadySelecting)
				return;
			es.SetSelectedGameObject(gameObject);
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject, eventData);
		}

		/// <summary>
		/// These handlers are empty, so no colour tint, sprite swap or animation transition runs,
		/// unlike Unity's Selectable.
		/// </summary>
		public virtual void OnPointerUp(PointerEventData eventData)
		{
		}

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
		}

		public virtual void OnPointerExit(PointerEventData eventData)
		{
		}

		public virtual void OnSelect(BaseEventData eventData)
		{
		}

		public virtual void OnDeselect(BaseEventData eventData)
		{
		}

		internal override string DumpInfo()
		{
			return IsInteractable() ? null : "not interactable";
		}
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		void Press()
		{
			if (Usable)
				m_OnClick.Invoke();
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left)
				Press();
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			Press();
		}
	}

	/// <summary>On or off; in a group, turning one on turns the others off.</summary>
	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		public ToggleEvent onValueChanged = new ToggleEvent();
		public Graphic graphic;
		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;

		public bool isOn
		{
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		public ToggleGroup group
		{
			get { return m_Group; }
			set
			{
				if (m_Group != null)
					m_Group.UnregisterToggle(this);
				m_Group = value;
				if (value != null && isActiveAndEnabled)
				{
					value.RegisterToggle(this);
					if (m_IsOn)
						value.NotifyToggleOn(this);
				}
			}
		}

		public void SetIsOnWithoutNotify(bool value)
		{
			Set(value, false);
		}

		void Set(bool value, bool notify)
		{
			if (m_IsOn == value)
				return;
			m_IsOn = value;
			if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
			{
				if (!m_IsOn && !m_Group.allowSwitchOff && !m_Group.AnyTogglesOn())
					m_IsOn = true;
				if (m_IsOn)
					m_Group.NotifyToggleOn(this, notify);
				// When the group refuses the switch-off, this returns with no graphic change and
				// no onValueChanged; Unity's Toggle still invokes onValueChanged with true.
				if (m_IsOn == !value)
					return;
			}
			// Unity fades the graphic's alpha instead and leaves the graphic enabled.
			if (graphic != null)
				graphic.enabled = m_IsOn;
			if (notify)
				onValueChanged.Invoke(m_IsOn);
		}

		protected virtual void OnEnable()
		{
			if (m_Group != null)
			{
				m_Group.RegisterToggle(this);
				// The other toggles are turned off here without their onValueChanged; on enable,
				// Unity's Toggle notifies the group with callbacks.
				if (m_IsOn)
					m_Group.NotifyToggleOn(this, false);
			}
		}

		protected virtual void OnDisable()
		{
			if (m_Group != null)
				m_Group.UnregisterToggle(this);
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && Usable)
				isOn = !isOn;
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (Usable)
				isOn = !isOn;
		}

		internal override string DumpInfo()
		{
			return (m_IsOn ? "on" : "off") + (IsInteractable() ? "" : " not interactable");
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> m_Toggles = new List<Toggle>();

		public bool allowSwitchOff { get; set; }

		internal void RegisterToggle(Toggle toggle)
		{
			if (!m_Toggles.Contains(toggle))
				m_Toggles.Add(toggle);
		}

		internal void UnregisterToggle(Toggle toggle)
		{
			m_Toggles.Remove(toggle);
		}

		/// <summary>Turns every other toggle of the group off.</summary>
		public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
		{
			// There is no check that toggle belongs to the group; Unity throws ArgumentException
			// when it does not.
			foreach (var t in m_Toggles.ToArray())
			{
				if (t == toggle)
					continue;
				if (sendCallback)
					t.isOn = false;
				else
					t.SetIsOnWithoutNotify(false);
			}
		}

		public bool AnyTogglesOn()
		{
			return m_Toggles.Any(t => t.isOn);
		}

		/// <summary>Without allowSwitchOff one toggle is on: the first, if none was.</summary>
		protected virtual void Start()
		{
			if (!allowSwitchOff && !AnyTogglesOn() && m_Toggles.Count > 0)
				m_Toggles[0].isOn = true;
		}
	}

	public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		[SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
		[SerializeField] float m_MinValue = 0f;
		[SerializeField] float m_MaxValue = 1f;
		[SerializeField] bool m_WholeNumbers = false;
		[SerializeField] float m_Value;

		public SliderEvent onValueChanged
		{
			get { return m_OnValueChanged; }
			set { m_OnValueChanged = value; }
		}

		public virtual float value
		{
			get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
			set { Set(value, true); }
		}

		public virtual void SetValueWithoutNotify(float input)
		{
			Set(input, false);
		}

		public float normalizedValue
		{
			get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value); }
			set { this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
		}

		void Set(float input, bool notify)
		{
			float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
			if (m_WholeNumbers)
				v = Mathf.Round(v);
			if (v == m_Value)
				return;
			m_Value = v;
			if (notify)
				m_OnValueChanged.Invoke(v);
		}

		/// <summary>The pointer sets the value from where it stands across the slider, left to right.</summary>
		void FromPointer(PointerEventData eventData)
		{
			// Unity maps the pointer across the handle's container along the slider's direction
			// and keeps the offset where the handle was grabbed; here it is always the slider's
			// own screen rectangle, left to right.
			var r = (transform as RectTransform)?.ScreenRect();
			if (r != null && r.Value.width > 0f && Usable)
				normalizedValue = Mathf.Clamp01((eventData.position.x - r.Value.x) / r.Value.width);
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			if (eventData.button == PointerEventData.InputButton.Left)
				FromPointer(eventData);
		}

		public virtual void OnDrag(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left)
				FromPointer(eventData);
		}

		public virtual void OnInitializePotentialDrag(PointerEventData eventData)
		{
			eventData.useDragThreshold = false;
		}

		internal override string DumpInfo()
		{
			return "value=" + value.ToString("0.###", CultureInfo.InvariantCulture) + (IsInteractable() ? "" : " not interactable");
		}
	}

	/// <summary>Text entry shared by InputField and TMP_InputField: focused by click, select or submit; typing (Input.inputString, Backspace) while focused changes the text; Return ends the edit and submits, Escape or leaving ends it.</summary>
	public abstract class TextEntry : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
	{
		[SerializeField] string m_Text = "";

		public int characterLimit { get; set; }
		public bool readOnly { get; set; }
		public bool isFocused { get; private set; }

		public string text
		{
			get { return m_Text; }
			set { SetText(value, true); }
		}

		void SetText(string value, bool notify)
		{
			value = value ?? "";
			if (characterLimit > 0 && value.Length > characterLimit)
				value = value.Substring(0, characterLimit);
			if (value == m_Text)
				return;
			m_Text = value;
			ShowText(value);
			if (notify)
				ValueChanged(value);
		}

		[Serializable]
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		[Serializable]
		public class SubmitEvent : UnityEvent<string>
		{
		}

		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

		internal void ValueChanged(string value)
		{
			onValueChanged.Invoke(value);
		}

		internal void EndEdit(string value)
		{
			onEndEdit.Invoke(value);
		}

		internal void Submitted(string value)
		{
			onSubmit.Invoke(value);
		}

		internal abstract void ShowText(string value);

		public void ActivateInputField()
		{
			// Focus comes at once and needs no textComponent; Unity's InputField waits for its
			// next LateUpdate and does nothing without a text component that has a font.
			if (Usable)
				isFocused = true;
		}

		public void DeactivateInputField()
		{
			if (!isFocused)
				return;
			isFocused = false;
			EndEdit(m_Text);
		}

		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			ActivateInputField();
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			DeactivateInputField();
			base.OnDeselect(eventData);
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left)
				ActivateInputField();
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (!isFocused)
				ActivateInputField();
		}

		public virtual void OnUpdateSelected(BaseEventData eventData)
		{
			if (!isFocused)
				return;
			if (!readOnly)
				foreach (var c in Input.inputString)
				{
					if (c == '\b')
						Backspace();
					else if (c != '\n' && c != '\r')
						SetText(m_Text + c, true);
				}
			if (!readOnly && Input.GetKeyDown(KeyCode.Backspace))
				Backspace();
			// Escape, like Return, leaves the typed text in place; on Escape, Unity's InputField
			// puts back the text it had when focused.
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				DeactivateInputField();
				Submitted(m_Text);
			}
			else if (Input.GetKeyDown(KeyCode.Escape))
				DeactivateInputField();
			eventData.Use();
		}

		void Backspace()
		{
			if (m_Text.Length > 0)
				SetText(m_Text.Substring(0, m_Text.Length - 1), true);
		}

		internal override string DumpInfo()
		{
			return "text=\"" + m_Text + "\"" + (isFocused ? " focused" : "") + (IsInteractable() ? "" : " not interactable");
		}
	}

	public class InputField : TextEntry
	{
		public Text textComponent { get; set; }

		internal override void ShowText(string value)
		{
			if (textComponent != null)
				textComponent.text = value;
		}
	}
}
