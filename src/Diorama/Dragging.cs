using System;
using UnityEngine;

namespace Diorama
{
    /// Helps with dragging and scaling props, based on where the mouse position is and the direction the prop is facing.
    [System.Serializable]
    struct Dragging
    {
        public bool rightClick;
        public Transform transform;
        public PlaceableProp placeableProp;
        
        public Vector3 offset;
        public Vector3 cornerOffset;
        public Vector3 originalPos;
        public Vector3 originalScale;
        public Camera camera;
        public Vector3 planeNormal;
        public Vector3 xyplaneNormal;
        public DragMode dragMode;
        
        public Vector3 dragSpeed;
        public Vector3 planeDelta;
        public Vector3 originalNormalized;

        public bool isLocked;

        Vector3 _lastRaycastReturn;

        /// <summary>
        /// Captures everything a drag needs at mouse-down; later moves are measured against these
        /// originals rather than the prop's current state, so rounding error does not build up.
        /// </summary>
        public static Dragging MoveOrScaleProp( PlaceableProp placeableProp, Camera camera, Vector2 screenPos, DragMode dragMode, Vector3 planeDelta, bool isLocked)
        {
            Dragging drag = new Dragging();
            drag.camera = camera;
            drag.placeableProp = placeableProp;
            drag.dragMode = dragMode;
            drag.transform = placeableProp.transform;
            drag.originalPos = placeableProp.transform.position;
            drag.originalScale = placeableProp.PropScale;
            // Stored in viewport space (0..1) so the XZ depth change below depends on how far the
            // mouse moved across the screen, not on its pixel count.
            drag.originalNormalized = camera.ScreenToViewportPoint(screenPos);
            drag.dragSpeed = Vector3.one;
            drag.planeDelta = planeDelta;
            drag.isLocked = isLocked;

            // Scaling uses the same plane as XY moving; any other mode leaves planeNormal at zero.
            if (dragMode == DragMode.MovingInXY || dragMode == DragMode.Scaling)
            {
                drag.planeNormal = Vector3.forward;
            }
            else if (dragMode == DragMode.MovingInXZ)
            {
                drag.planeNormal = Vector3.up;
            }

            drag.xyplaneNormal = Vector3.forward;

            Vector3 inPlane = drag.Raycast(camera, screenPos);
            if (dragMode == DragMode.Scaling)
            {
                // Remembers where on the prop the grab happened relative to its upper-left corner,
                // so that corner follows the mouse without jumping.
                drag.cornerOffset = inPlane - drag.UpperLeftCorner();
            }

            // Keeps the grab point under the cursor; without it the prop's centre would snap to
            // the mouse.
            drag.offset = inPlane - drag.originalPos;
            return drag;
        }

        Vector3 Raycast(Camera camera, Vector2 screenPos)
        {
            // The dragging plane is shifted by planeDelta and the result has planeDelta taken off
            // again, so the returned point sits back in the prop's own frame.
            Plane draggingPlane = new Plane(planeNormal, originalPos + planeDelta);
            Plane xyPlane = new Plane(xyplaneNormal, originalPos);

            Ray ray = camera.ScreenPointToRay(screenPos);
            Ray xyRay = camera.ScreenPointToRay(screenPos);

            float enter;

            // If the ray misses the dragging plane, the previous result is reused for Y and Z.
            if (draggingPlane.Raycast(ray, out enter))
            {
                // Modify the raycast vector by the drag speed...
                var overlayDirection = ray.GetPoint(enter) - originalPos;
                _lastRaycastReturn = originalPos + Vector3.Scale(overlayDirection.normalized, dragSpeed * overlayDirection.magnitude) - planeDelta;
            }

            // Replace the XY with the ones on the XY plane
            xyPlane.Raycast(xyRay, out enter);
            var xyDirection = xyRay.GetPoint(enter) - originalPos;

            // X is always the same..
            _lastRaycastReturn.x = originalPos.x + xyDirection.x;
            if (dragMode == DragMode.MovingInXY)
            {
                // Set Y and Z to the xy raycasts..
                _lastRaycastReturn.y = originalPos.y + xyDirection.y;
                // Depth is pinned while moving in XY.
                _lastRaycastReturn.z = originalPos.z;
            }
            else if (dragMode == DragMode.MovingInXZ)
            {
                _lastRaycastReturn.y = originalPos.y;
                // Depth comes from vertical mouse travel instead of a ray hit: e.g. moving up 0.1
                // of the screen height with ZSpeed 5 pushes the prop 0.5 further in Z.
                _lastRaycastReturn.z = originalPos.z + (camera.ScreenToViewportPoint(screenPos).y - originalNormalized.y) * PropPlacer.Instance.ZSpeed;
            }
            return _lastRaycastReturn;
        }

        static bool AllowAspectRatioToChange()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
        
        /// Called when the mouse moves while we're dragging
        /// the prop.
        public void UpdateFromMousePosition(Vector2 screenPos, Camera camera, Bounds bounds)
        {
            // Locked props ignore both mouse moves and scroll scaling.
            if (isLocked)
                return;

            if (dragMode == DragMode.Scaling)
            {
                /// Find the sign of the x and y axes..
                Vector3 scaleSign = Vector3Sign(placeableProp.PropScale);
                // If we're scaling, then we want to change in terms of corners
                Vector3 lowerRightCorner = LowerRightCorner();
                // Only the upper-left corner follows the mouse; the lower-right corner stays put
                // as the anchor.
                Vector3 upperLeftCorner = Raycast(camera, screenPos) - cornerOffset;
                if(!AllowAspectRatioToChange())
                { 
                    /// Project the difference vector onto the original dimensions direction...
                    Vector3 diff = upperLeftCorner - lowerRightCorner;
                    // Without Alt the drag is projected onto the anchor-to-centre diagonal, which
                    // keeps the aspect ratio; x is flipped so the lower bound from MinimumScale
                    // applies to a positive width.
                    Vector3 original = originalPos - lowerRightCorner;
                    Vector3 proj = Vector3.Project( diff, original);
                    /// Find the maximum of these combined values with the minimum scale allowed...
                    Vector3 max = Vector3.Max( new Vector3(-proj.x, proj.y, proj.z), GameSettings.Instance.MinimumScale);
                    /// Combine..
                    upperLeftCorner = new Vector3(-max.x, max.y, max.z) + lowerRightCorner;
                }
                /// Now set these positions and sizes..
                SetFromCorners(upperLeftCorner, lowerRightCorner, scaleSign);
            }
            else if (dragMode == DragMode.MovingInXZ || dragMode == DragMode.MovingInXY)
            {
                // If we're moving in two dimensions, then we can clamp the boundaries to the whole room...
                var draggingBounds = PropPlacer.Instance.GetDraggingBounds(placeableProp, bounds);
                // The target is clamped to the allowed bounds, so the prop cannot be dragged out
                // of the room.
                transform.position = draggingBounds.ClosestPoint(Raycast(camera, screenPos) - offset);
            }
            else
            {
                // Reached only if a new DragMode is added without being handled here.
                throw new NotImplementedException(dragMode.ToString());
            }
        }

        void SetFromCorners(Vector3 upperLeft, Vector3 lowerRight, Vector3 sign)
        {
            Vector3 center = upperLeft + (lowerRight - upperLeft) * 0.5f;
            /// Guess it needs scaling to be a 1x1 quad...
            Vector3 scale = (lowerRight - center) * 2;
            // The lower-right corner is below the centre, so Y must be negated to come out
            // positive.
            scale.y = -scale.y;
            // Depth is never changed by corner scaling.
            scale.z = placeableProp.PropScale.z;
            // Reapplies the mirroring signs captured at the start, so flipped props stay flipped.
            scale = Vector3.Scale(scale, sign);

            placeableProp.SetPositionAndScale(center, scale);
        }

        void SitOnFloor(PlaceableProp prop)
        {
            Vector3 newPos = prop.transform.position;
            Vector3 extents = PropPlacer.GetPropBounds(prop).extents;

            // diff is zero when the bottom is already at or above y=0, otherwise it is the
            // negative depth below the floor.
            float diff = Mathf.Min(0, (newPos.y - extents.y));
            newPos.y -= diff;

            // Also modify our position offset
            offset.y += diff;
            cornerOffset.y += diff;

            prop.transform.position = newPos;
        }

        static Vector3 Vector3Sign(Vector3 v) { return new Vector3(Mathf.Sign(v.x), Mathf.Sign(v.y), Mathf.Sign(v.z)); }
        static Vector3 Vector3Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
        static Vector3 AbsAndSign(Vector3 vec, out Vector3 sign)
        {
            sign = Vector3Sign(vec);
            return Vector3Abs(vec);
        }

        /// Called when the player scrolls the scroll wheel.
        /// Scales the prop and moves it with the cursor.
        public void ApplyScaleDelta(float delta)
        {
            if (isLocked)
                return;

            Vector3 sign;

            // We need the absolute value, otherwise clamping the scale will be super tricky...
            Vector3 propScale = AbsAndSign(placeableProp.PropScale, out sign);

            // Only a scale that newly pushes the prop through the floor lifts it; a prop that was
            // already below the floor is left there.
            bool wasUnderFloor = PropPlacer.GetPropBounds(placeableProp).min.y < 0;

            // Scaling is applied to the absolute size and the signs are put back afterwards, so
            // mirrored props clamp the same way as normal ones.
            propScale = PropPlacer.ClampScale(propScale, propScale * delta, placeableProp.prop.mode == Prop.Mode.RGBD);
            placeableProp.SetPositionAndScale(placeableProp.transform.position, Vector3.Scale(propScale, sign));

            bool isUnderFloor = PropPlacer.GetPropBounds(placeableProp).min.y < 0;

            if(!wasUnderFloor && isUnderFloor)
            {
                SitOnFloor(placeableProp);
            }
        }
        /// <summary>
        /// Moves shorter than this count as a plain selection click, not a change.
        /// </summary>
        static float MOVE_EPSILON = 0.01f;
        public struct StopResult
        {

            public enum Change
            {
                NoChange,
                DidChange
            };

            public Change change;
            public Transform draggedTransform;
        }

        public StopResult Stop()
        {
            // Did this object move, or was it just selected?
            bool objectActuallyMoved = transform && (Vector3.Distance(transform.position, originalPos) > MOVE_EPSILON || placeableProp.PropScale != originalScale);
            StopResult stopResult = new StopResult
            {
                draggedTransform = transform,
            };

            // Cleared after the result is built, so the caller still gets the transform that was
            // dragged.
            transform = null;
            placeableProp = null;
            offset = Vector3.zero;
            cornerOffset = Vector3.zero;
            originalPos = Vector3.zero;
            stopResult.change = objectActuallyMoved ?
                    StopResult.Change.DidChange :
                    StopResult.Change.NoChange;

            return stopResult;
        }

        Vector3 _GetCornerDiff()
        {
            Vector3 absScale = Vector3Abs(placeableProp.PropScale);
            // Y is negated so adding this to the centre gives the lower-right corner and
            // subtracting it gives the upper-left.
            return new Vector3(absScale.x / 2.0f, -absScale.y / 2f, 0);
        }
        Vector3 LowerRightCorner() { return transform.position + _GetCornerDiff(); }
        Vector3 UpperLeftCorner() { return transform.position - _GetCornerDiff(); }
    }
}
