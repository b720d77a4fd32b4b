// Stand-in for the Unity engine: UnityEngine.EventSystems. The event system raycasts the pointer
// (UI hits topmost first, then 3D hits nearest first), its input module sends pointer enter/exit,
// down/up/click, drag and submit to the handler interfaces, and keeps the selection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

	public abstract class UIBehaviour : MonoBehaviour
	{
		public virtual bool IsActive()
		{
			return isActiveAndEnabled;
		}
	}

	public abstract class AbstractEventData
	{
		protected bool m_Used;

		public virtual void Reset()
		{
			m_Used = false;
		}

		public virtual void Use()
		{
			m_Used = true;
		}

		public virtual bool used
		{
			get { return m_Used; }
		}
	}

	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem m_EventSystem;

		public BaseEventData(EventSystem eventSystem)
		{
			m_EventSystem = eventSystem;
		}
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton
		{
			Left = 0,
			Right = 1,
			Middle = 2
		}

		GameObject m_PointerPress;

		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
			eligibleForClick = false;
			pointerId = -1;
			clickCount = 0;
			useDragThreshold = true;
		}

		public GameObject pointerEnter { get; set; }
		public GameObject lastPress { get; private set; }
		public GameObject rawPointerPress { get; set; }
		public GameObject pointerDrag { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public List<GameObject> hovered = new List<GameObject>();
		public bool eligibleForClick { get; set; }
		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public float clickTime { get; set; }
		public int clickCount { get; set; }
		public bool useDragThreshold { get; set; }
		public bool dragging { get; set; }
		public InputButton button { get; set; }

		/// <summary>The object that received the press; setting it keeps the previous one as lastPress.</summary>
		public GameObject pointerPress
		{
			get { return m_PointerPress; }
			set
			{
				if (m_PointerPress == value)
					return;
				lastPress = m_PointerPress;
				m_PointerPress = value;
			}
		}

		public bool IsPointerMoving()
		{
			return delta.sqrMagnitude > 0f;
		}

		public override string ToString()
		{
			return "button " + button + " position " + position + " delta " + delta + " over " + (pointerCurrentRaycast.gameObject != null ? pointerCurrentRaycast.gameObject.name : "nothing")
				+ " press " + (pointerPress != null ? pointerPress.name : "none") + " drag " + (pointerDrag != null ? pointerDrag.name : "none");
		}
	}

	public struct RaycastResult
	{
		GameObject m_GameObject;

		public GameObject gameObject
		{
			get { return m_GameObject; }
			set { m_GameObject = value; }
		}

		public BaseRaycaster module;
		public float distance;
		public float index;
		public int depth;
		public int sortingOrder;
		public Vector3 worldPosition;
		public Vector3 worldNormal;
		public Vector2 screenPosition;

		public bool isValid
		{
			get { return module != null && gameObject != null; }
		}

		public override string ToString()
		{
			return isValid ? "Name: " + gameObject.name + " module: " + module.GetType().Name + " distance: " + distance + " depth: " + depth : "";
		}
	}

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		static T1 Data<T1>(BaseEventData data) where T1 : BaseEventData
		{
			return (T1)data;
		}

		public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(Data<PointerEventData>(d));
		public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(Data<PointerEventData>(d));
		public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(Data<PointerEventData>(d));
		public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(Data<PointerEventData>(d));
		public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(Data<PointerEventData>(d));
		public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(Data<PointerEventData>(d));
		public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(Data<PointerEventData>(d));
		public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(Data<PointerEventData>(d));
		public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(Data<PointerEventData>(d));
		public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);
		public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
		public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
		public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

		static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
		{
			var list = new List<T>();
			if (go == null || !go.activeInHierarchy)
				return list;
			foreach (var c in go.GetComponents<Component>())
				if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled))
					list.Add(h);
			return list;
		}

		/// <summary>Calls functor on every active and enabled component of target that handles T; true when there was one.</summary>
		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			var handlers = Handlers<T>(target);
			foreach (var h in handlers)
			{
				try
				{
					functor(h, eventData);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
			return handlers.Count > 0;
		}

		/// <summary>Executes on the first object from root upwards that handles T; returns it.</summary>
		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
		{
			var go = GetEventHandler<T>(root);
			if (go != null)
				Execute(go, eventData, callbackFunction);
			return go;
		}

		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
		{
			return Handlers<T>(go).Count > 0;
		}

		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			for (var t = root != null ? root.transform : null; t != null; t = t.parent)
				if (CanHandleEvent<T>(t.gameObject))
					return t.gameObject;
			return null;
		}
	}

	public abstract class BaseRaycaster : UIBehaviour
	{
		public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

		public abstract Camera eventCamera { get; }

		public virtual int sortOrderPriority
		{
			get { return int.MinValue; }
		}

		public virtual int renderOrderPriority
		{
			get { return int.MinValue; }
		}
	}

	/// <summary>Raycasts the colliders seen by the camera on its object, nearest first.</summary>
	[RequireComponent(typeof(Camera))]
	public class PhysicsRaycaster : BaseRaycaster
	{
		public LayerMask eventMask { get; set; } = -1;

		public override Camera eventCamera
		{
			get { return GetComponent<Camera>(); }
		}

		public int finalEventMask
		{
			get { return eventCamera != null ? eventCamera.cullingMask & eventMask : 0; }
		}

		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			var cam = eventCamera;
			if (cam == null || !cam.isActiveAndEnabled || !cam.pixelRect.Contains(eventData.position))
				return;
			var ray = cam.ScreenPointToRay(eventData.position);
			// The ray length is the far-minus-near clip distance as it stands, while Unity's
			// physics raycaster divides that by the absolute z of the ray's direction, so slanted
			// rays reach farther there than here.
			foreach (var hit in Physics.RaycastAll(ray, cam.farClipPlane - cam.nearClipPlane, finalEventMask))
				resultAppendList.Add(new RaycastResult
				{
					gameObject = hit.collider.gameObject,
					module = this,
					distance = hit.distance,
					index = resultAppendList.Count,
					worldPosition = hit.point,
					worldNormal = hit.normal,
					screenPosition = eventData.position
				});
		}
	}

	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> systems = new List<EventSystem>();
		GameObject m_Selected;
		BaseInputModule m_CurrentInputModule;

		public static EventSystem current
		{
			get { return systems.Count > 0 ? systems[0] : null; }
			// An unregistered system is inserted at the front here and null is ignored; Unity
			// moves only a system already in its list and logs an error for any other value.
			set
			{
				systems.Remove(value);
				if (value != null)
					systems.Insert(0, value);
			}
		}

		public GameObject firstSelectedGameObject { get; set; }
		public bool sendNavigationEvents { get; set; } = true;
		public int pixelDragThreshold { get; set; } = 10;
		public bool alreadySelecting { get; private set; }

		public GameObject currentSelectedGameObject
		{
			get { return m_Selected; }
		}

		protected virtual void OnEnable()
		{
			if (!systems.Contains(this))
				systems.Add(this);
		}

		protected virtual void OnDisable()
		{
			// Unity also deactivates and forgets the current input module when the event system is
			// disabled; this stub keeps it.
			systems.Remove(this);
		}

		protected virtual void Start()
		{
			if (firstSelectedGameObject != null && m_Selected == null)
				SetSelectedGameObject(firstSelectedGameObject);
		}

		public void SetSelectedGameObject(GameObject selected)
		{
			SetSelectedGameObject(selected, new BaseEventData(this));
		}

		/// <summary>Deselects the old selection (IDeselectHandler), then selects the new one (ISelectHandler).</summary>
		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			if (alreadySelecting)
			{
				Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
				return;
			}
			if (selected == m_Selected)
				return;
			alreadySelecting = true;
			try
			{
				ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
				m_Selected = selected;
				ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
			}
			finally
			{
				alreadySelecting = false;
			}
		}

		/// <summary>Every raycaster's hits: UI in front of the scene (by camera depth, then sort order), topmost graphic first, then nearest.</summary>
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			foreach (var r in FindObjectsOfType<BaseRaycaster>())
				if (r.isActiveAndEnabled)
					r.Raycast(eventData, raycastResults);
			var sorted = raycastResults.OrderBy(x => x, Comparer<RaycastResult>.Create(Compare)).ToList();
			raycastResults.Clear();
			raycastResults.AddRange(sorted);
		}

		static int Compare(RaycastResult a, RaycastResult b)
		{
			if (a.module != b.module)
			{
				Camera ca = a.module.eventCamera, cb = b.module.eventCamera;
				if (ca != null && cb != null && ca != cb && ca.depth != cb.depth)
					return cb.depth.CompareTo(ca.depth);
				if (a.module.sortOrderPriority != b.module.sortOrderPriority)
					return b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
				if (a.module.renderOrderPriority != b.module.renderOrderPriority)
					return b.module.renderOrderPriority.CompareTo(a.module.renderOrderPriority);
			}
			// Unlike Unity's comparer, sorting layers are never compared here.
			if (a.sortingOrder != b.sortingOrder)
				return b.sortingOrder.CompareTo(a.sortingOrder);
			if (a.depth != b.depth && a.module == b.module)
				return b.depth.CompareTo(a.depth);
			if (a.distance != b.distance)
				return a.distance.CompareTo(b.distance);
			return a.index.CompareTo(b.index);
		}

		/// <summary>Once a frame before Update: updates the modules, picks the first active one and lets it process input.</summary>
		internal void Tick()
		{
			var modules = GetComponents<BaseInputModule>().Where(m => m.isActiveAndEnabled).ToList();
			foreach (var m in modules)
				m.UpdateModule();
			// When no module is current and none should activate, Unity takes the first supported
			// module anyway; this stub leaves none current.
			var next = modules.FirstOrDefault(m => m.IsModuleSupported() && (m == m_CurrentInputModule || m.ShouldActivateModule()));
			if (next != m_CurrentInputModule)
			{
				if (m_CurrentInputModule != null)
					m_CurrentInputModule.DeactivateModule();
				m_CurrentInputModule = next;
				if (next != null)
					next.ActivateModule();
			}
			if (m_Selected != null && !m_Selected)
				m_Selected = null;
			// Unity skips Process on a frame where it switches modules; this stub processes the
			// newly activated module in the same frame.
			m_CurrentInputModule?.Process();
		}

		internal static void ResetAll()
		{
			systems.Clear();
		}

		internal override string DumpInfo()
		{
			return "selected=" + (m_Selected != null ? m_Selected.name : "none") + (current == this ? " current" : "");
		}
	}

	[RequireComponent(typeof(EventSystem))]
	public abstract class BaseInputModule : UIBehaviour
	{
		protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();

		protected EventSystem eventSystem
		{
			get { return GetComponent<EventSystem>(); }
		}

		public abstract void Process();

		public virtual void UpdateModule()
		{
		}

		public virtual bool IsModuleSupported()
		{
			return true;
		}

		public virtual bool ShouldActivateModule()
		{
			return enabled && gameObject.activeInHierarchy;
		}

		public virtual void ActivateModule()
		{
		}

		public virtual void DeactivateModule()
		{
		}

		protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
		{
			foreach (var r in candidates)
				if (r.gameObject != null)
					return r;
			return new RaycastResult();
		}

		protected virtual BaseEventData GetBaseEventData()
		{
			return new BaseEventData(eventSystem);
		}

		/// <summary>Sends exit to the hovered objects not above newEnterTarget and enter to those newly under the pointer, deepest first.</summary>
		protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
		{
			var chain = new List<GameObject>();
			for (var t = newEnterTarget != null ? newEnterTarget.transform : null; t != null; t = t.parent)
				chain.Add(t.gameObject);
			foreach (var go in currentPointerData.hovered.ToArray())
			{
				if (chain.Contains(go))
					continue;
				currentPointerData.hovered.Remove(go);
				ExecuteEvents.Execute(go, currentPointerData, ExecuteEvents.pointerExitHandler);
			}
			currentPointerData.pointerEnter = newEnterTarget;
			foreach (var go in chain)
			{
				if (currentPointerData.hovered.Contains(go))
					continue;
				currentPointerData.hovered.Add(go);
				ExecuteEvents.Execute(go, currentPointerData, ExecuteEvents.pointerEnterHandler);
			}
		}
	}

	public abstract class PointerInputModule : BaseInputModule
	{
		public const int kMouseLeftId = -1;
		public const int kMouseRightId = -2;
		public const int kMouseMiddleId = -3;

		protected Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();

		protected bool GetPointerData(int id, out PointerEventData data, bool create)
		{
			if (!m_PointerData.TryGetValue(id, out data) && create)
			{
				data = new PointerEventData(eventSystem) { pointerId = id };
				m_PointerData.Add(id, data);
				return true;
			}
			return false;
		}

		protected PointerEventData GetLastPointerEventData(int id)
		{
			GetPointerData(id, out var data, false);
			return data;
		}

		/// <summary>Brings the mouse's pointer data up to date: position, delta and what is under it.</summary>
		protected PointerEventData UpdateMousePointer(int id, PointerEventData.InputButton button, List<RaycastResult> hits)
		{
			bool created = GetPointerData(id, out var data, true);
			data.Reset();
			Vector2 pos = Input.mousePosition;
			data.delta = created ? Vector2.zero : pos - data.position;
			data.position = pos;
			data.button = button;
			data.pointerCurrentRaycast = FindFirstRaycast(hits);
			return data;
		}

		/// <summary>Press and release of one button: down to the first handler above what is hit, up to it, click when released over it.</summary>
		protected void ProcessButton(PointerEventData data, int mouseButton)
		{
			var over = data.pointerCurrentRaycast.gameObject;
			if (Input.GetMouseButtonDown(mouseButton))
			{
				data.eligibleForClick = true;
				data.delta = Vector2.zero;
				data.dragging = false;
				data.useDragThreshold = true;
				data.pressPosition = data.position;
				data.pointerPressRaycast = data.pointerCurrentRaycast;
				if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != eventSystem.currentSelectedGameObject)
					eventSystem.SetSelectedGameObject(null, data);
				var pressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler)
					?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
				float now = Time.unscaledTime;
				data.clickCount = pressed != null && pressed == data.lastPress && now - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
				data.clickTime = now;
				data.pointerPress = pressed;
				data.rawPointerPress = over;
				data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
				if (data.pointerDrag != null)
					ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
			}
			if (Input.GetMouseButtonUp(mouseButton))
			{
				ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
				// No drop event is sent; when a drag ends without a click, Unity sends drop to the
				// first handler above the object under the pointer.
				if (data.eligibleForClick && data.pointerPress != null && data.pointerPress == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
					ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
				data.eligibleForClick = false;
				data.pointerPress = null;
				data.rawPointerPress = null;
				if (data.dragging && data.pointerDrag != null)
					ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
				data.dragging = false;
				data.pointerDrag = null;
			}
		}

		/// <summary>Begins a drag once the pointer moved pixelDragThreshold from the press, then sends drag with the delta.</summary>
		protected void ProcessDrag(PointerEventData data, int mouseButton)
		{
			if (data.pointerDrag == null || !Input.GetMouseButton(mouseButton) || !data.IsPointerMoving())
				return;
			if (!data.dragging && (!data.useDragThreshold || (data.position - data.pressPosition).sqrMagnitude >= eventSystem.pixelDragThreshold * eventSystem.pixelDragThreshold))
			{
				ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
				data.dragging = true;
			}
			if (!data.dragging)
				return;
			if (data.pointerPress != data.pointerDrag)
			{
				ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
				data.eligibleForClick = false;
				data.pointerPress = null;
				data.rawPointerPress = null;
			}
			ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
		}

		/// <summary>The mouse: hover with the left button's data, then each button's press and drag.</summary>
		protected virtual void ProcessMouseEvent()
		{
			eventSystem.RaycastAll(GetPointerDataForRaycast(), m_RaycastResultCache);
			var left = UpdateMousePointer(kMouseLeftId, PointerEventData.InputButton.Left, m_RaycastResultCache);
			var right = UpdateMousePointer(kMouseRightId, PointerEventData.InputButton.Right, m_RaycastResultCache);
			var middle = UpdateMousePointer(kMouseMiddleId, PointerEventData.InputButton.Middle, m_RaycastResultCache);
			m_RaycastResultCache.Clear();
			// Hover is handled before the press here and no scroll event is sent; Unity's
			// standalone module processes the left press, then enter and exit, then the drag.
			HandlePointerExitAndEnter(left, left.pointerCurrentRaycast.gameObject);
			ProcessButton(left, 0);
			ProcessDrag(left, 0);
			ProcessButton(right, 1);
			ProcessDrag(right, 1);
			ProcessButton(middle, 2);
			ProcessDrag(middle, 2);
		}

		PointerEventData GetPointerDataForRaycast()
		{
			return new PointerEventData(eventSystem) { position = Input.mousePosition };
		}

		/// <summary>
		/// Unity's pointer module also clears the selection when deactivated; this stub leaves the
		/// selected object selected.
		/// </summary>
		public override void DeactivateModule()
		{
			foreach (var data in m_PointerData.Values)
				HandlePointerExitAndEnter(data, null);
			m_PointerData.Clear();
		}
	}

	/// <summary>Mouse and keyboard: the selected object gets its update event, then the pointer is processed, then submit (Return) unless the update used the keys.</summary>
	public class StandaloneInputModule : PointerInputModule
	{
		public override void Process()
		{
			var es = eventSystem;
			bool used = false;
			if (es.currentSelectedGameObject != null)
			{
				var data = GetBaseEventData();
				ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
				used = data.used;
			}
			ProcessMouseEvent();
			if (!used && es.sendNavigationEvents && es.currentSelectedGameObject != null)
			{
				// Submit comes only from the Return and keypad Enter keys; Unity reads the Submit
				// input axis and also sends move and cancel, which this stub never does.
				if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
					ExecuteEvents.Execute(es.currentSelectedGameObject, GetBaseEventData(), ExecuteEvents.submitHandler);
			}
		}
	}
}
