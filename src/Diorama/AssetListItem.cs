/*
 * Shows one animated WebP asset in a list and lets it be dragged out toward a stage. SetWebPURL
 * must run first, because it stores the URL that a finished drag reports. While a drag is allowed,
 * the item follows the pointer at a damped rate. Once it strays past a set distance from where the
 * drag began, it snaps below its start, slides back up and raises DidDragGIF. Pointer and drag
 * events are passed on through the public Action fields, and drag handling stops entirely while
 * UIState.SecondScreenUI is true.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;
using System.Collections.Concurrent;
using System;

namespace Diorama
{
    public class AssetListItem : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public Action<string> DidDragGIF;
        public Action DidBeginDrag, DidPointerEnter, DidPointerExit;
        public Action<bool> DidEndDrag;

        public Button button, deleteButton;
        public WebPAnimator webpAnimator;
        public RawImage thumbnail;
        public AspectRatioFitter fitter;
        public GameObject loading;

        private RectTransform rt;
        private Vector2 originalPos;
        /// <summary>
        /// True once the current drag has passed the distance threshold and fired DidDragGIF. It
        /// blocks further movement until OnEndDrag clears it.
        /// </summary>
        private bool dragBroken;
        private string url;
        public bool setAspectRatio = true;
        /// <summary>
        /// A pending aspect ratio for fitter, applied and reset in OnEnable. The value -1 means
        /// nothing is pending.
        /// </summary>
        private float setAspectOnEnable = -1f;
        private bool canBeDraggedToStage;

        public void OnPointerEnter(PointerEventData eventData)
        {
            DidPointerEnter?.Invoke();
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            DidPointerExit?.Invoke();
        }

        void OnEnable()
        {
            // Cached here because the drag handlers use rt without looking it up again.
            rt = GetComponent<RectTransform>();

            if (fitter && !Mathf.Approximately(setAspectOnEnable, -1))
            {
                fitter.aspectRatio = setAspectOnEnable;
                setAspectOnEnable = -1;
            }

            if (deleteButton)
                deleteButton.gameObject.SetActive(false);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (UIState.SecondScreenUI) return;

            dragBroken = false;
            originalPos = rt.anchoredPosition;
            DidBeginDrag?.Invoke();
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (UIState.SecondScreenUI) return;
            
            // A drag moves the item only when SetDraggable(true) was called and the animator has
            // shown its first frame.
            if (!canBeDraggedToStage)
                return;

            if (!webpAnimator.LoadedFirstFrame)
                return;

            if (dragBroken)
                return;

            // The 0.3 factor makes the item trail the pointer: a 100-unit pointer move shifts it
            // by 30.
            rt.anchoredPosition += eventData.delta * 0.3f;

            if (Vector2.Distance(rt.anchoredPosition, originalPos) > GameSettings.Instance.SearchDragDistance)
            {
                dragBroken = true;
                // Jump 250 units below the start, then tween that offset from -250 to 0 over 0.4
                // seconds so the item slides back into its slot.
                rt.anchoredPosition = originalPos + new Vector2(0, -250);

                LeanTween.value(gameObject, -250, 0, 0.4f)
                    .setEase(LeanTweenType.easeOutQuad)
                    .setOnUpdate((v) =>
                    {
                        rt.anchoredPosition = originalPos + new Vector2(0, v);
                    });

                // Fired once per drag, because dragBroken now blocks every later OnDrag call until
                // the drag ends.
                DidDragGIF?.Invoke(url);
            }
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            if (UIState.SecondScreenUI) return;

            // Captured before the reset so listeners learn whether this drag reached the
            // threshold. A drag that stayed short is put back at its start.
            bool broken = dragBroken;
            if (dragBroken)
            {
                dragBroken = false;
            }
            else
                rt.anchoredPosition = originalPos;

            DidEndDrag?.Invoke(broken);
        }

        public void SetOriginalSize(int width, int height)
        {
            // Both values are cast to float to avoid integer division: 1920 by 1080 gives about
            // 1.78.
            SetAspect((float)width / (float)height);
        }
        public void SetAspect(float aspect)
        {
            // An AspectRatioFitter on the animator takes the ratio directly. Otherwise one axis of
            // the local scale shrinks: aspect 2 halves y, aspect 0.5 halves x. Each such call
            // multiplies the current scale.
            var customFitter = webpAnimator.GetComponent<AspectRatioFitter>();
            if (customFitter)
            {
                customFitter.aspectRatio = aspect;
            }
            else
            {
                Vector3 scale = webpAnimator.transform.localScale;
                if (aspect > 1)
                    scale.y *= 1 / aspect;
                else
                    scale.x *= aspect;

                webpAnimator.transform.localScale = scale;
            }
        }

        public void SetWebPURL(string webpURL, string thumbURL = null)
        {
            if (!gameObject || !webpAnimator.gameObject) return;

            url = webpURL;

            webpAnimator.gameObject.SetActive(true);
            webpAnimator.enabled = true;
            // The loading indicator is shown only when LoadURLIfDifferent returns true, and the
            // load callback hides it again.
            if (webpAnimator.LoadURLIfDifferent(webpURL, (aspect) =>
            {
                if (loading) loading.SetActive(false);
            }, false, thumbURL))
            {
                loading.SetActive(true);
            }
        }

        public void SetDraggable(bool bDraggable)
        {
            canBeDraggedToStage = bDraggable;
        }

        /// <summary>
        /// Placement uses the animation's position while it is active and enabled, and the item's
        /// own position otherwise.
        /// </summary>
        public Vector3 GetPlacingPosition()
        {
            if (webpAnimator.isActiveAndEnabled)
                return webpAnimator.transform.position;
            else
                return transform.position;
        }
    }
}
