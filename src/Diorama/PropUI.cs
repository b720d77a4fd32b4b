/*
 * Drives the overlay buttons attached to a placed prop. It forwards clicks on the lock and toggle
 * buttons to Action callbacks that owners assign, and it recolors the outline decorations. Each
 * frame it moves the button strip to the prop's top or bottom edge, depending on which edge is
 * inside the camera view. Listeners are added in OnEnable and removed in OnDisable, so enabling
 * the component repeatedly never registers duplicates.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama
{
    public class PropUI : MonoBehaviour
    {
        [Header("Visibility")]
        public RectTransform buttonsParent;
        public Transform visibilityCheckTop;
        public Transform visibilityCheckBottom;
        /// <summary>
        /// The owner must assign this; while it is null, Update skips the visibility-based
        /// anchoring entirely.
        /// </summary>
        internal Camera eventCamera;
        
        [Header("Buttons")]
        public GameObject ScaleButton;
        public GameObject MoveButton;
        public Button buttonLock;
        public Button buttonToggle;
        
        [Header("Canvases")]
        public CanvasGroup buttonsParentCanvasGroup;

        [Header("Others")]
        public Image[] dottedLines;
        public ShadowCastingUI[] UIborders;

        internal Action DidClickLockButton;
        internal Action DidClickToggleButton;

        internal void SetLineColor(Color color)
        {
            foreach (var img in dottedLines)
            {
                img.color = color;
            }
            
            foreach(var shadow in UIborders)
            {
                // Only the second color of each border is replaced, and borders with fewer than
                // two colors are left untouched.
                var colors = shadow.colors;
                if (colors.Length > 1)
                    colors[1] = color;
            }
        }

        private void OnEnable()
        {
            buttonLock.onClick.AddListener(OnClickLockButton);
            buttonToggle.onClick.AddListener(OnClickToggleButton);
        }

        private void OnDisable()
        {
            buttonLock.onClick.RemoveListener(OnClickLockButton);
            buttonToggle.onClick.RemoveListener(OnClickToggleButton);
        }

        void OnClickLockButton()
        {
            DidClickLockButton?.Invoke();
        }
        
        void OnClickToggleButton()
        {
            DidClickToggleButton?.Invoke();
        }

        void LateUpdate()
        {
            // A UI left without a parent hides itself once the frame's updates are done.
            if (transform.parent == null)
            {
                gameObject.SetActive(false);
            }
        }
        
        void Update()
        {
            if (eventCamera)
            {
                var topScreenY = eventCamera.WorldToViewportPoint(visibilityCheckTop.position).y;
                var bottomScreenY = eventCamera.WorldToViewportPoint(visibilityCheckBottom.position).y;

                // Viewport y runs from 0 at the bottom edge to 1 at the top, so a point at y 1.2
                // is above the view and counts as hidden.
                var isTopVisible = topScreenY > 0 && topScreenY < 1;
                var isBottomVisible = bottomScreenY > 0 && bottomScreenY < 1;

                // anchor buttons to the top when it is visible, otherwise to the bottom
                
                buttonsParent.anchorMin = new Vector2(0, isTopVisible ? 1 : 0);
                buttonsParent.anchorMax = new Vector2(1, isTopVisible ? 1 : 0);

                ScaleButton.transform.localEulerAngles = new Vector3(0, 0, isTopVisible ? 45 : -45);
            }
        }
    }
}
