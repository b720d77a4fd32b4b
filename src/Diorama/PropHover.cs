/*
 * Keeps a prop's selection, hover, lock and light visuals in step with the shared PropPlacer and
 * TimelineStage. OnEnable subscribes to their selection, lock-count and drag events. Each of these
 * events, like a change of placerHovering, ends in UpdateUI, which recomputes every visual from
 * the current state. All PropHover components share one PropUI instance: a selected prop moves it
 * under its own UIParent and attaches its button handlers, then releases both when deselected.
 * Shader flags are set through a MaterialPropertyBlock rather than by editing the material.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;
using UnityEngine.Networking;
using System.Collections.Generic;
using static Diorama.PropPlacer;

namespace Diorama
{
    [RequireComponent(typeof(HoverGroup), typeof(PlaceableProp))]
    public class PropHover : MonoBehaviour
    {
        public RectTransform UI;
        public GameObject UIPrefab;
        private PropUI propUI;
        public Transform UIParent;

        public Renderer sprite;

        public Color colorLocked = Color.black;
        public Color colorSelected = Color.red;

        [Header("Lock")]
        public float alphaSelected = 1f;
        public float alphaLocked = 0.3f;
        public CanvasGroup canvasGroup;

        public FindEventCamera camFinder;

        RGBDMesh rgbdMesh;
        HoverGroup hoverGroup;
        PlaceableProp prop;
        TimelineStage stage;
        PropPlacer placer;
        bool selected;
        bool isLocked;
        private MaterialPropertyBlock mpr;

        bool _placerHovering = false;

        /// <summary>
        /// Only a real change calls UpdateUI, so setting the same value again does no work.
        /// </summary>
        public bool placerHovering {
            get { return _placerHovering; }
            set {
                if (value != _placerHovering)
                {
                    _placerHovering = value;
                    UpdateUI();
                }
            }
        }

        internal static class ShaderIds
        {
            /// <summary>
            /// The property IDs are looked up once and reused by every UpdateUI call.
            /// </summary>
            internal static readonly int _Selected = Shader.PropertyToID("_Selected");
            internal static readonly int _Hovering = Shader.PropertyToID("_Hovering");
        }

        void OnEnable()
        {
            prop = GetComponent<PlaceableProp>();
            stage = TimelineStage.Instance;
            placer = PropPlacer.Instance;
            placer.OnSelectionChanged += OnPropSelectionChanged;
            stage.LockCountChanged += OnLockCountChanged;
            placer.StartedDraggingProp += OnStartedOrStoppedDraggingProp;
            placer.StoppedDraggingProp += OnStartedOrStoppedDraggingProp;
            hoverGroup = GetComponent<HoverGroup>();
            mpr = new MaterialPropertyBlock();
            rgbdMesh = GetComponentInChildren<RGBDMesh>();
        }

        static PropUI _sharedUIObject;
        /// <summary>
        /// Created from the first prefab passed in and kept in a static field; while that instance
        /// exists, later prefabs are ignored.
        /// </summary>
        static PropUI GetSharedUIObject(GameObject UIPrefab)
        {
            if(_sharedUIObject == null)
            {
                _sharedUIObject = Instantiate(UIPrefab).GetComponent<PropUI>();
            }

            return _sharedUIObject;
        }

        void OnDisable()
        {
            // Unity's object check treats a destroyed placer as false, so unsubscribing is skipped
            // when the placer is already gone.
            if (placer)
            {
                placer.OnSelectionChanged -= OnPropSelectionChanged;
                stage.LockCountChanged -= OnLockCountChanged;
                placer.StartedDraggingProp -= OnStartedOrStoppedDraggingProp;
                placer.StoppedDraggingProp -= OnStartedOrStoppedDraggingProp;
            }
        }

        void OnStartedOrStoppedDraggingProp(PlaceableProp p)
        {
            UpdateUI();
        }

        internal void UpdateUI()
        {
            // !this catches a destroyed component that an event still reaches.
            if (!this || !placer.isActiveAndEnabled) { return; }

            isLocked = stage.IsLocked(prop);

            bool showUI = true;

            bool hovering = placerHovering;

            bool showButtons = selected && showUI;

            var mode = prop.prop.mode;
            bool isLightMode = mode == Prop.Mode.Light;

            // either way we want this graphic
            bool lightState = isLightMode && prop._light.enabled;
            // The light icon is bright only for a light-mode prop whose light is on; otherwise it
            // is drawn at 25% alpha and the disabled overlay is shown.
            prop._lightIcon.GetComponent<Image>().color = lightState ? Color.white : new Color(1, 1, 1, 0.25f);
            prop._lightIconDisabled.SetActive(!lightState);

            if (showButtons)
            {
                if (!propUI)
                {
                    propUI = GetSharedUIObject(UIPrefab);
                }

                // The parent check means handlers are added once each time this prop takes over
                // the shared UI, so repeated UpdateUI calls add no duplicates.
                if (propUI.transform.parent != UIParent)
                {
                    propUI.transform.SetParent(UIParent, false);

                    propUI.eventCamera = camFinder.cam;

                    propUI.DidClickLockButton += OnClickLockButton;
                    propUI.DidClickToggleButton += OnClickToggleButton;
                    propUI.gameObject.SetActive(true);
                }

                // The lock button shows only on locked props that are not lights, since clicking
                // it unlocks them. Light props get the toggle button and no scale button.
                propUI.buttonLock.gameObject.SetActive(isLocked && !isLightMode);
                propUI.ScaleButton.gameObject.SetActive(!isLightMode);
                propUI.buttonToggle.gameObject.SetActive(isLightMode);

                propUI.buttonsParentCanvasGroup.alpha = (hovering && isLocked) ? alphaLocked : 1;

                if (showUI && (hovering || selected))
                {
                    propUI.SetLineColor(isLocked ? colorLocked : colorSelected);
                }
            }
            else
            {
                // Releases the shared UI only if this prop holds it, so a deselected prop never
                // takes it from another prop.
                if (propUI &&propUI.transform.parent == UIParent)
                {
                    propUI.transform.SetParent(null, false);
                    propUI.DidClickLockButton -= OnClickLockButton;
                    propUI.DidClickToggleButton -= OnClickToggleButton;
                }
            }

            int selectedInt = selected && showUI ? 1 : 0;
            // The hover highlight is off while any prop is being dragged.
            int hoveringInt = hovering && showUI && !placer.IsDragging() ? 1 : 0;

            sprite.GetPropertyBlock(mpr);
            mpr.SetFloat(ShaderIds._Selected, selectedInt);
            mpr.SetFloat(ShaderIds._Hovering, hoveringInt);
            sprite.SetPropertyBlock(mpr);

            if(rgbdMesh.isActiveAndEnabled)
            {
                rgbdMesh.HasVisualHover = hoveringInt != 0;
            }

            // Example: locked and not hovered gives alphaLocked (0.3 by default); hovered or
            // unlocked gives alphaSelected.
            canvasGroup.alpha = (isLocked && !hovering) ? alphaLocked : alphaSelected;
        }

        void OnPropSelectionChanged(List<PlaceableProp> props)
        {
            selected = props.Contains(prop); 
            UpdateUI();
        }

        void OnLockCountChanged(int amount)
        {
            // Only the selected prop refreshes. Other props keep their old lock visuals until
            // their next UpdateUI.
            if (selected) UpdateUI();
        }

        void OnClickLockButton()
        {
            Analytics.UsedButtonUnlock();

            stage.SetLocked(prop, false);
            UpdateUI();
        }

        void OnClickToggleButton()
        {
            // Writes the same inverted value to the Light and to the stage's stored light state,
            // so the two stay in agreement.
            prop._light.enabled = stage.PropStateForObj(prop).lightState.enabled = !prop._light.enabled;
            UpdateUI();
        }
    }
}
