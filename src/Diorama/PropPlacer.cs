using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Diorama
{
    /// <summary>
    /// Handles spatial rules for placing new objects in scene: clamping
    /// the position of new items
    /// </summary>
    public class PropPlacer : MonoBehaviour
    {
        public Camera raycastCamera;
        public BoxCollider placingBounds;

        private const float MAX_RAYCAST_DISTANCE = 100f;
        
        public LayerMask SelectableLayerMask;

        /// <summary>
        /// What the locked props are in the scene
        /// </summary>
        /// <returns></returns>
        internal const bool LOCKED_PROP_IS_UNSELECTABLE = false;
        
        /// <summary>
        /// When pressing delete will delete?
        /// </summary>
        private const bool DELETE_KEY_ALLOWED = true;

        private const bool NUDGE_WITH_KEYS_ALLOWED = false;

        public const bool HOVER_EFFECT_ON_NEXT_SELECTABLE = true;

        private readonly RaycastHit[] hits = new RaycastHit[50];

        /// <summary>
        /// Factor on how fast we scale when using the mouse wheel
        /// </summary>
        public float MouseWheelSpeed = 1;

        /// <summary>
        /// Factor for moving up/down with up/down arrows
        /// </summary>
        public float ZSpeed = 2;

        /// <summary>
        /// Logs why clicks are ignored. Useful for debugging.
        /// </summary>
        public bool Verbose;

        /// <summary>
        /// Selection queue.  This keeps track of the one item that should be interacted
        /// with, since there can be lots of dragging.
        /// </summary>
        public List<PlaceableProp> SelectedProps = new List<PlaceableProp>();

        public OnSelectionChangedFunc OnSelectionChanged;


        /// <summary>
        /// Gets a value indicating whether we are dragging the mouse
        /// around editing the scene bits.
        /// </summary>
        private Dragging dragging;
        
        internal bool IsDragging()
        {
            return dragging.transform != null;
        }

        internal bool IsSelectingOrDragging()
        {
            return SelectedProps.Count > 0 || IsDragging();
        }

        /// <summary>
        /// If the user has the specified mouse button(s) down and we're moving an object, this cancels that.
        /// </summary>
        private bool IsDraggingAndMouseUp(bool left, bool right)
        {
            if (IsDragging())
            {
                // A drag is released only by the button that started it, so releasing the other
                // button leaves the drag running.
                if (left && !dragging.rightClick)
                    return true;
                if (right && dragging.rightClick)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// While dragging a prop into a trash can, this will be set.
        /// </summary>
        internal HoverGroup TrashHover;

        public DidMoveObjectFunc DidMoveObject;
        public System.Action<PlaceableProp> StartedDraggingProp;
        public System.Action<PlaceableProp> StoppedDraggingProp;

        private static PropPlacer _Instance;
        /// <summary>
        /// Singleton instance, or null
        /// </summary>
        public static PropPlacer Instance {
            get {
                if (_Instance == null) {
                    // Falls back to a scene search until OnEnable assigns the field. The most
                    // recently enabled placer wins.
                    _Instance = GameObject.FindObjectOfType<PropPlacer>();
                }
                return _Instance;
            }
        }

        public bool IsSelected(PlaceableProp prop) {
            return SelectedProps.Contains(prop);
        }

        private TimelineStage timelineStage;
        private bool PlacePropRandomly;
        private PropHover hoverProp;

        /// <summary>
        /// Locks the selected items for now
        /// </summary>
        public void LockSelectedProps() {
            foreach(var prop in SelectedProps) {
                timelineStage.SetLocked(prop, true);
            }
            // Locked props are dropped from the selection right after locking.
            _ClearSelection();
        }

        /// <summary>
        /// Either locks or unlocks all the safe items, depending on what the current
        /// state of the selection is.
        /// </summary>
        public void ToggleSelectedPropsLock () {
            // If any selected prop is locked, all of them are unlocked. Otherwise all of them are
            // locked. The selection is kept.
            bool anyLocked = SelectedProps.Any(p => timelineStage.IsLocked(p));
            foreach (var prop in SelectedProps) {
                timelineStage.SetLocked(prop, !anyLocked);
            }
        }

        /// <summary>
        /// Flip the currently selected item (or items)
        /// </summary>
        public void FlipSelected()
        {
            foreach (var selectedProp in SelectedProps)
            {
                
                // This'll change the props history
                selectedProp.PropScale = Vector3.Scale(selectedProp.PropScale, new Vector3(-1, 1, 1));
                
                // This tweens the prop changing size
                DidMoveObject?.Invoke(selectedProp.transform);
                // Cancelling with true runs the previous tween's onComplete first. That resets
                // ignoreScaleChangeForTween and leaves the scale settled before it is read.
                LeanTween.cancel(selectedProp.gameObject, true);
                // origScale is read after DidMoveObject, so the tween ends on whatever scale the
                // transform holds at that point.
                Vector3 origScale = selectedProp.transform.localScale;
                // The transform jumps to the mirrored scale, then tweens back to origScale over
                // 0.23 s. ignoreScaleChangeForTween stays true until the tween finishes.
                selectedProp.transform.localScale = Vector3.Scale(origScale, new Vector3(-1, 1, 1));
                selectedProp.ignoreScaleChangeForTween = true;
                LeanTween.scale(selectedProp.gameObject, origScale, 0.23f)
                    .setEase(LeanTweenType.easeInOutQuad)
                    .setOnComplete(() => {
                        selectedProp.ignoreScaleChangeForTween = false;
                        selectedProp.transform.localScale = origScale; // to be sure
                    });
            }
        }

        /// <summary>
        /// Adds a new prop to the item attached to the current moues position now and dragging it.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="aspect"></param>
        /// <param name="author"></param>
        /// <param name="searchTerm"></param>
        /// <returns></returns>
        public GameObject AddPropAttachedToMouse(string url, float aspect = -1, string author = "", string searchTerm = null)
        {
            var go = timelineStage.AddGIFYSticker(url, Vector3.zero, aspect, author, searchTerm, true);
            var placeableProp = go.GetComponent<PlaceableProp>();

            Ray ray = raycastCamera.ScreenPointToRay(Input.mousePosition);

            var floorPlane = new Plane(Vector3.up, Vector3.zero);

            // The floor is the plane y = 0. Adding half the prop's height puts its bottom on the
            // floor under the pointer.
            if (floorPlane.Raycast(ray, out var floorDist)) {
                // Put this where the floor is under the mouse
                go.transform.position = ray.GetPoint(floorDist) 
                    + new Vector3(0, GetPropBounds(go).extents.y, 0);
            } else {
                Debug.LogError("Expected raycast to floor to work");
            }

            // A new prop is dragged at once in XZ, without the floor offset, because it was just
            // raised onto the floor.
            _StartDragging(placeableProp, DragMode.MovingInXZ, false);
            return go;
        }

        /// <summary>
        /// Moves an object from wherever it is currently to the current position. This includes
        /// selecting the item.
        /// </summary>
        private void _StartDragging(PlaceableProp prop, DragMode dragMode, bool dragPlaneAtFloor, bool isLocked = false) {
            Vector3 offset = Vector3.zero;
            if (dragPlaneAtFloor)
                offset = new Vector3(0f, -GetPropBounds(prop).extents.y, 0f);
            dragging = Dragging.MoveOrScaleProp(prop, raycastCamera, Input.mousePosition, dragMode, offset, isLocked);
            // The prop stays selected during the drag only if it was already selected. Otherwise
            // the selection is emptied, and HandleClick restores it on mouse-up through
            // clickDownWasSelect.
            bool modify = SelectedProps.IndexOf(prop) != -1;
            SelectedProps.Clear();
            if (modify)
                SelectedProps.Add(prop);
            _triggerSelectionEvents();
            StartedDraggingProp?.Invoke(prop);
        }

        internal static Bounds GetPropBounds(GameObject obj) {
            RGBDMesh rgbdMesh = obj.GetComponentInChildren<RGBDMesh>();
            if(rgbdMesh) {
                return rgbdMesh.GetPropBounds();
            }
            // Props without an RGBD mesh are measured by the first MeshRenderer found in their
            // children.
            return obj.GetComponentInChildren<MeshRenderer>().bounds;
        }

        internal static Bounds GetPropBounds(PlaceableProp obj) {
            if(obj.rgbdMesh) {
                return obj.rgbdMesh.GetPropBounds();
            }
            return obj._propRenderer.bounds;
        }

        /// <summary>
        /// Adds a sticker in a random position within the specified bounds
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public GameObject AddGIFYStickerInRandomPosition(string url, float aspect = -1, string author = "", string searchTerm = null) {
            if (!isActiveAndEnabled) {
                Debug.LogWarning("Ignoring call to AddGIFYStickerInRandomPosition, because the PropPlacer is disabled.");
                return null;
            }

            // The front-most depth is read before the new sticker is added, so it does not count
            // itself.
            float frontmostZ = timelineStage.GetFrontmostPosition();

            var go = timelineStage.AddGIFYSticker(url, Vector3.zero, aspect, author, searchTerm, true);
            Vector3 min = placingBounds.transform.TransformPoint(Vector3.zero);
            Vector3 max = placingBounds.transform.TransformPoint(Vector3.one);
            float minX = min.x;
            float z = frontmostZ;

            if (PlacePropRandomly) {
                // With max.x at 4, the x offset ranges over ±1.5 from min.x.
                minX += UnityEngine.Random.Range(-max.x, max.x) * .5f * .75f;
            } else {
                float zFromRatio = 0.1f;
                // Without random placement, the sticker goes at 10% into placingBounds' local z.
                z = placingBounds.transform.TransformPoint(new Vector3(0, 0, zFromRatio)).z;
            }

            var pos = new Vector3(minX, GetPropBounds(go).extents.y, z);
            BouncePropIn(go.GetComponent<PlaceableProp>(), pos);
            return go;
        }

        public LTDescr BouncePropIn(PlaceableProp obj, Vector3 targetPosition, bool notify = true) {
            obj.transform.position = targetPosition;
            if(notify) {
                DidMoveObject?.Invoke(obj.transform);
            }
            // The root is placed at its final spot at once. Only the renderer child drops, from
            // 1.3 times the bounds height, so a 2-unit bounds starts it at 2.6 and it bounces to 0
            // over 0.8 s.
            float startOffset = placingBounds.size.y * 1.3f;
            var visualTransform = obj.PropRenderer.transform;
            visualTransform.localPosition = new Vector3(0, startOffset, 0);
            return LeanTween.value(obj.gameObject, startOffset, 0, .8f)
                .setOnUpdate((float f) => {
                    visualTransform.localPosition = new Vector3(0, f, 0);
                })
                .setEaseOutBounce();
        }

        /// <summary>
        /// Delete the selected props.
        /// </summary>
        public void DeleteSelectedProps() {
            if(SelectedProps.Count == 0) return;
            timelineStage.RemoveProps(SelectedProps);
            _ClearSelection();
        }

        public bool DraggingOrSelectingPropType(Prop.Mode mode) {
            return (IsDragging() && dragging.placeableProp && dragging.placeableProp.prop.mode == mode)
                || SelectedProps.Any(p => p.prop.mode == mode);
        }

        private void _ReplaceSelection(PlaceableProp oldProp, PlaceableProp placeableProp) {
            int idx = SelectedProps.IndexOf(oldProp);
            if(idx != -1) {
                // Inserting before removing keeps the replacement at the same index as the prop it
                // replaces.
                SelectedProps.Insert(idx, placeableProp);
                SelectedProps.Remove(oldProp);
            }
        }

        /// <summary>
        /// Clear the current deselection
        /// </summary>
        private void _ClearSelection() {
            SelectedProps.Clear();
            _triggerSelectionEvents();
        }

        /// <summary>
        /// Sets the single selected prop to the specified.
        /// </summary>
        /// <param name="prop"></param>
        private void _SetSingleSelection(PlaceableProp prop) {
            // Re-selecting the only selected prop raises no event.
            if(SelectedProps.Count == 1 && SelectedProps[0] == prop) {
                return;
            }
            SelectedProps.Clear();
            SelectedProps.Add(prop);
            _triggerSelectionEvents();
        }

        /// <summary>
        /// Adds the specified prop to the selection.
        /// </summary>
        /// <param name="prop"></param>
        private void _AddToSelection(PlaceableProp prop) {
            if(SelectedProps.Contains(prop)) {
                return;
            }
            SelectedProps.Add(prop);
            _triggerSelectionEvents();
        }

        private void _triggerSelectionEvents() {
            OnSelectionChanged?.Invoke(SelectedProps);
        }

        private void OnEnable() {
            timelineStage = GetComponent<TimelineStage>();
            _Instance = this;
        }

        private bool ShouldIgnoreClick(PointerEventData pointerData) {
            foreach(RaycastResult r in RaycastMouse()) {
                // Any hit that fails the StageRoot check, such as UI over the stage, makes the
                // whole click be ignored.
                if(!r.gameObject.IsAncestorOf(timelineStage.StageRoot.gameObject)) {
                    if(Verbose)
                        Debug.Log("ignoring click for " + r.gameObject);
                    return true;
                }
            }
            var go = pointerData?.pointerPress;
            if(go && !go.IsAncestorOf(timelineStage.StageRoot.gameObject)) {
                if (Verbose)
                    Debug.Log("ignoring click for " + go);
                return true;
            }
            // A pointer already used by another handler is ignored as well.
            if(pointerData.used) {
                if(Verbose) Debug.Log("pointer used");
                return true;
            }
            return false;
        }

        private void _StopDragging() {
            if(!IsDragging()) return;
            var prop = dragging.placeableProp;
            var result = dragging.Stop();
            if(result.change == Dragging.StopResult.Change.DidChange) {
                _DidStopDragging(prop);
            }
        }

        private void _DidStopDragging(PlaceableProp prop) {
            // Dropping a prop while over the trash hover removes it from the stage and the
            // selection. The move and stop callbacks are then skipped.
            if(TrashHover && TrashHover.MouseIsHoveringOver) {
                timelineStage.RemoveProp(prop);
                SelectedProps.Remove(prop);
                _triggerSelectionEvents();
            } else {
                DidMoveObject?.Invoke(prop.GetComponent<Transform>());
                StoppedDraggingProp?.Invoke(prop);
                _triggerSelectionEvents();
            }
        }

        private void Update() {
            InputState state = InputState.Get();
            if(state.anyDown) {
                PointerEventData pointerData = CustomInputModule.current.GetPointerData();
                if(ShouldIgnoreClick(pointerData)) {
                    return;
                }
                HandleClick(state.leftDown, state.rightDown, state.middleDown);
            } else if(state.anyUp && (IsDraggingAndMouseUp(state.leftUp, state.rightUp) || clickDownWasSelect)) {
                var oldPlaceableProp = dragging.placeableProp;
                // The drag was started before this frame, so its prop is read before Stop runs.
                // _DidStopDragging runs only when Stop reports an actual change.
                if(IsDragging() && dragging.Stop().change == Dragging.StopResult.Change.DidChange) {
                    _DidStopDragging(oldPlaceableProp);
                } else if(clickDownWasSelect != null) {
                    // A click without movement on a prop chosen while nothing was selected makes
                    // that prop the single selection.
                    _SetSingleSelection(clickDownWasSelect);
                } else {
                    // Clicking on an already selected item so we drag that again still, but
                    // pick the front most different item we can.
                    var nextPropInStack = NextPlaceablePropInStack(oldPlaceableProp);
                    if(nextPropInStack != null) {
                        _SetSingleSelection(nextPropInStack);
                    } else {
                        // Only so many things you can do to pull the closest object toward you...
                        _ClearSelection();
                    }
                }
            } else if(state.any && IsDragging()) {
                // With no input this is 1. With a speed of 1 and a wheel step of 0.1, it is 1.1;
                // the arrow keys add or subtract deltaTime per frame.
                float scaleDelta = 1
                    + MouseWheelSpeed * Input.GetAxis("Mouse ScrollWheel")
                    + (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) * Time.deltaTime
                    - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0) * Time.deltaTime;
                // Any scale change other than 1 is applied instead of following the mouse that
                // frame. Scale-mode drags always follow the mouse.
                if(!Mathf.Approximately(scaleDelta, 1) && dragging.dragMode != DragMode.Scaling) {
                    // Allows scaling with the mouse wheel while moving the object.
                    dragging.ApplyScaleDelta(scaleDelta);
                } else {
                    // Without placingBounds the drag is limited only by a 10000-unit cube around
                    // the origin.
                    Bounds b = placingBounds ? placingBounds.bounds : new Bounds(Vector3.zero, Vector3.one * 10000);
                    dragging.UpdateFromMousePosition(Input.mousePosition, raycastCamera, b);
                }
            }

            // Once one button is released while the other is not held, any pending click-select is
            // dropped and listeners are told again.
            if((state.leftUp && !state.right) || (state.rightUp && !state.left)) {
                clickDownWasSelect = null;
                _triggerSelectionEvents();
            }

            // Stops a drag whose button-up was missed, for example one released while input was
            // ignored.
            if(!state.any && IsDragging()) {
                _StopDragging();
            }

            if(Input.GetKeyDown(KeyCode.Delete)) {
                DeleteSelectedProps();
            }

            PlaceableProp selectedPropToCheck = SelectedProps.Count > 0 ? SelectedProps[0] : null;
            // Hovering prefers the prop that a click would pick next in the stack. Otherwise the
            // frontmost prop under the mouse gets the hover.
            PlaceableProp selectedPropToStick = NextPlaceablePropInStack(selectedPropToCheck);

            List<PlaceableProp> mouseOverProps = RaycastMouseProps(_UpdateHoverProps);
            bool mouseOverSelected = false;
            if(selectedPropToStick != null) {
                foreach(PlaceableProp p in mouseOverProps) {
                    if(p == selectedPropToStick) {
                        SetHover(p.GetComponent<PropHover>());
                        mouseOverSelected = true;
                        break;
                    }
                }
            }

            if(!mouseOverSelected) {
                SetHover(mouseOverProps.Count > 0 ? mouseOverProps[0].GetComponent<PropHover>() : null);
            }
        }

        private void SetHover(PropHover p) {
            if(hoverProp != p) {
                if(hoverProp)
                    hoverProp.placerHovering = false;
                if(p)
                    p.placerHovering = true;
                hoverProp = p;
            }
        }

        private void NudgeProp(PlaceableProp placeableProp, Vector3 delta) {

            //
            // Keep in bounds
            //

            var propBounds = GetPropBounds(placeableProp);
            var propExtents = propBounds.extents;
            Bounds bounds = placingBounds ? placingBounds.bounds : new Bounds(Vector3.zero, Vector3.one * 10000);
            var newPosition = placeableProp.transform.position + delta;
            if(newPosition.x < bounds.min.x - propExtents.x
                    || newPosition.x > bounds.max.x + propExtents.x) {
                return;
            }
            if(newPosition.y < bounds.min.y - propExtents.z) {
                return;
            }
            if(newPosition.y > bounds.max.y + propExtents.y) {
                return;
            }
            // Z bounds slightly different...
            if(newPosition.z < (bounds.min.z) - propExtents.y
                || newPosition.z > (bounds.max.z) + propExtents.z) {
                return;
            }
            transform.position = newPosition;
        }

        private readonly List<PlaceableProp> _UpdateHoverProps = new List<PlaceableProp>();
        private readonly List<RaycastResult> _raycastResults = new List<RaycastResult>();
        private readonly List<PlaceableProp> _clickRaycastProps = new List<PlaceableProp>();

        public delegate void DidMoveObjectFunc(Transform transform);

        public delegate void OnSelectionChangedFunc(List<PlaceableProp> props);

        /// <summary>
        /// Performas a raycast into the scene to find all the props that are under the mouse.
        /// </summary>
        /// <returns>The mouse props.</returns>
        /// <param name="results"></param>
        public List<PlaceableProp> RaycastMouseProps(List<PlaceableProp> results) {
            results.Clear();
            foreach(RaycastResult r in RaycastMouse()) {
                PlaceableProp p = r.gameObject.GetComponentInParent<PlaceableProp>();
                if(p)
                   results.Add(p);
            }
            return results;
        }

        /// <summary>
        /// Returns the GameObjects currently under the mouse (in order), including UI.
        /// </summary>
        /// <returns>The mouse.</returns>
        public List<RaycastResult> RaycastMouse() {
            CustomInputModule.RaycastMouse(_raycastResults);
            return _raycastResults;
        }

        /// <summary>
        /// Returns the prop that comes right after propBefore in the hit order under the mouse. It
        /// wraps to the first prop when propBefore is the last one, and returns null when
        /// propBefore is null or not under the mouse. With hits A, B, C: B gives C and C gives A.
        /// </summary>
        private PlaceableProp NextPlaceablePropInStack(PlaceableProp propBefore) {
            bool foundBefore = false;
            PlaceableProp firstProp = null;
            foreach(RaycastResult r in RaycastMouse()) {
                PlaceableProp p = r.gameObject.transform.GetComponentInParent<PlaceableProp>();
                if(p) {
                    if(foundBefore) {
                        return p;
                    }
                    if(firstProp == null) {
                        firstProp = p;
                    }
                    if(p == propBefore) {
                        foundBefore = true;
                    }
                }
            }
            // Wrapping to firstProp lets repeated clicks cycle through a stack of overlapping
            // props instead of stopping at the back one.
            return foundBefore ? firstProp : null;
        }

        private PlaceableProp clickDownWasSelect;

        private void HandleClick(bool leftClick, bool rightClick, bool middleClick) {
            // Okay, new stuff.  The order of the hits is in depth order.
            // The first thing we do is get a list of the props hit
            // by sorting them in the current selected item order.
            // Then we inspect each of these one, in order, and see
            // if we hit something that will make them hover/drag.

            List<PlaceableProp> candidates = RaycastMouseProps(_clickRaycastProps);
            bool browsing = false;
            if(SelectedProps.Count > 0) {
                // Props not in the selection get index -1 and sort last. OrderByDescending is
                // stable, so ties keep their depth order from the raycast.
                candidates = candidates.OrderByDescending((p) => SelectedProps.IndexOf(p)).ToList();
            } else {
                // no selection.  This means that we will want to mark the
                // current item in the sorted list as "selected" once we're
                // done to get the whole selection going.
                browsing = true;
            }

            foreach(PlaceableProp p in candidates) {
                if(p) {
                    PlaceableProp placeableProp = p;

                    bool scaleButton = false;
                    bool moveButton = false;

                    //
                    // Lock movement to XY and scale by mouse movement
                    //
                    foreach(RaycastResult r in RaycastMouse()) {
                        GameObject go = r.gameObject;
                        if(go) {
                            if(go.name == "Button Scale") {
                                scaleButton = true;
                                break;
                            }
                            if(go.name == "Button Move") {
                                moveButton = true;
                                break;
                            }
                        }
                    }

                    // Holding Alt or clicking the middle button turns the press into a copy. The
                    // clone is dragged instead of the original.
                    bool copyProp = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || middleClick;

                    DragMode mode = DragMode.MovingInXY;
                    if(rightClick) {
                        mode = DragMode.MovingInXZ;
                    }

                    // The scale handle is ignored while copying, so a copy always starts as a
                    // move.
                    if(scaleButton && !copyProp) {
                        mode = DragMode.Scaling;
                    } else if(moveButton || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                        mode = DragMode.MovingInXZ;
                    }

                    if(copyProp) {
                        PlaceableProp oldProp = placeableProp;
                        Vector3 newPos = placeableProp.transform.position;

                        // ClosestPoint keeps the clone's position inside placingBounds, even when
                        // the original sits outside it.
                        Vector3 cloneLocation = placingBounds.ClosestPoint(newPos + new Vector3(0, 0, (UnityEngine.Random.value > 0.5f ? -1 : 1)
                            * (UnityEngine.Random.Range(0.01f, 0.01f))
                        ));
                        placeableProp = timelineStage.Clone(placeableProp, cloneLocation);
                        // The clone takes the original's slot in the selection, so the ordering
                        // used by the next click is kept.
                        _ReplaceSelection(oldProp, placeableProp);
                    }

                    // Right-click and the move handle drag in the XZ plane with the drag plane at
                    // the prop's bottom. Other drags use XY.
                    _StartDragging(placeableProp, mode, mode == DragMode.MovingInXZ, timelineStage.IsLocked(placeableProp));
                    dragging.rightClick = rightClick;
                    _triggerSelectionEvents();
                    if(browsing) {
                        // Single select this item, which will have two effects: it will
                        // start the drag for this selection (single select is like replace).
                        // But also, if we are holding the mouse down, this is the mode where
                        // we will check to make sure that if it's actualy a single-click we'll
                        // mark this as the selected item and not ignore it.
                        clickDownWasSelect = placeableProp;
                    }
                    // Only the first usable candidate is handled. If no prop is under the mouse,
                    // the selection is cleared below.
                    return;
                }
            }
            _ClearSelection();
        }

        /// <summary>
        /// Clamps the scale to the allowed range, keeping its ratio where possible.
        /// </summary>
        /// <param name="scl"></param>
        /// <returns></returns>
        internal static Vector3 ClampScale(Vector3 scl) {
            return ClampScale(scl, scl);
        }

        /// <param name="newScl">The scale to clamp</param>
        /// <param name="requestedScale">The current scale, to figure out the ratio to try and preserve, and to return when the operation would break this.</param>
        /// <param name="rgbd">Whether the target object is an rgbd sticker</param>
        /// <returns></returns>
        internal static Vector3 ClampScale(Vector3 newScl, Vector3 requestedScale, bool rgbd = false) {
            // We clamp the scale here, trying to ensure the requested ratio stays the same.  Yes, this
            // means that when you try to make a very wide sticker very very small, you'll end up
            // making it turn square.  That,me thinks, is the desired behavior.
            Vector2 m = GameSettings.Instance.MinimumScale;
            Vector2 M = GameSettings.Instance.MaximumScale;
            if(rgbd) {
                m = Vector2.one * GameSettings.Instance.MinimumScaleRGBD;
                M = Vector2.one * GameSettings.Instance.MaximumScaleRGBD;
            }

                // Adjust the minima to to in proportion to the ratio, as below.
                float inputRatio = newScl.x / newScl.y;
                // With minimum (0.1, 0.1), maximum (2, 2) and newScl (4, 1), the ratio is 4. The y
                // range becomes [0.025, 0.5] while x stays [0.1, 2], so a wide sticker cannot be
                // squeezed below its own proportions.
                if(inputRatio > 1) {
                    // If it's wider, then we need to increase x proportionally,
                    // and outside of that range varying x will cause changes in y.
                    m.y = m.x / inputRatio;
                    M.y = M.x / inputRatio;
                } else {
                    // At a ratio of 0.5, x limits become half the y limits: [0.05, 1] for the
                    // values above.
                    m.x = m.y * inputRatio;
                    M.x = M.y * inputRatio;
                }

                // Okay, to keep the ratio we clamp between the two.
                newScl.x = Mathf.Min(M.x, Mathf.Max(m.x, requestedScale.x));
                newScl.y = Mathf.Min(M.y, Mathf.Max(m.y, requestedScale.y));
            return newScl;
        }


        /// <summary>
        /// Get a prop's position in the range [0, 1], where 0 is front of the
        /// stage and 1 is back of the stage.
        /// </summary>
        /// <param name="placeableProp"></param>
        /// <returns></returns>
        public float GetZRatio(PlaceableProp placeableProp) {
            var localPlacingBounds = GetDraggingBounds(placeableProp, placingBounds.bounds);

            // With dragging bounds from z 0 to 10 and the prop at z 2.5, this gives 0.25.
            // Positions outside the bounds give values outside [0, 1]. A zero-depth bounds divides
            // by zero.
            return (placeableProp.transform.position.z - localPlacingBounds.min.z)
                / (localPlacingBounds.max.z - localPlacingBounds.min.z);
        }

        /// <summary>
        /// Sets the prop depth with the specified ratio(0-1), with 0 being as front and 1 being as far.
        /// </summary>
        /// <param name="placeableProp"></param>
        /// <param name="ratio01"></param>
        /// <returns></returns>
        public bool SetZRatio(PlaceableProp placeableProp, float ratio01) {
            var localPlacingBounds = GetDraggingBounds(placeableProp, placingBounds.bounds);
            // The ratio is clamped, so 1.5 behaves as 1. For bounds from z 0 to 10, a ratio of 0.3
            // targets z 3.
            float newTargetZ = localPlacingBounds.min.z + localPlacingBounds.size.z * Mathf.Clamp(ratio01, 0f, 1f);
            // Returns false and leaves the transform alone when the prop is already at that depth,
            // so callers can tell whether anything moved.
            if(!Mathf.Approximately(newTargetZ, placeableProp.transform.position.z)) {
                placeableProp.transform.LeanSetPosZ(newTargetZ);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the active dragging bounds limits for the current prop.
        /// RGBD stickers have a min/max non-zero offset because the
        /// mesh can stick backwards.
        /// </summary>
        internal Bounds GetDraggingBounds(PlaceableProp placeableProp, Bounds stageBounds)
        {
            Bounds bounds = stageBounds;
            // Only an active RGBD mesh changes the limits. Other props use the stage bounds as
            // given.
            if(placeableProp.rgbdMesh.isActiveAndEnabled) {
                var meshBounds = GetPropBounds(placeableProp);
                
                // meshBounds.min.z => placeableProp.transform.position.z due to scaling always
                // being positive
                var depthOffset = meshBounds.extents.z;
                    depthOffset += -(meshBounds.center.z + meshBounds.extents.z)
                        + placeableProp.transform.position.z;

                bounds.center += new Vector3(0, 0, depthOffset);
                // Expanding by a negative size shrinks the z range by the mesh depth. For a stage
                // 10 deep and a mesh 2 deep, the pivot may travel over 8 units.
                bounds.Expand(new Vector3(0, 0, -meshBounds.size.z));
                return bounds;
            }
            return stageBounds;
        }

        /// <summary>
        /// To be used with RGBD props, which do not want to start at the front of the
        /// stage.  This nudges the prop back in (but not any other props, of course).
        /// </summary>
        internal void EnsurePropInBounds(PlaceableProp placeableProp)
        {
            Bounds meshBounds = GetPropBounds(placeableProp);
            Bounds localPlacingBounds = placingBounds.bounds;
            // Only the front edge is corrected. A mesh that reaches past the back of the stage is
            // left where it is.
            if(meshBounds.min.z < localPlacingBounds.min.z)
            {
                Vector3 newPos = placeableProp.transform.position;
                // If the mesh starts at z -1 and the stage front is at 0, the prop moves back by 1
                // so its front face sits on the stage edge.
                newPos.z += localPlacingBounds.min.z - meshBounds.min.z;

                placeableProp.transform.position = newPos;
            }
        }

    }
}
