/*
 * Keeps the canvas rect sized to the footprint of the PlaceableProp it sits under, in edit mode as
 * well as in play mode. OnEnable caches the components, and Update recomputes sizeDelta every
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Diorama
{
    [RequireComponent(typeof(Canvas))]
    [RequireComponent(typeof(CanvasScaler))]
    [ExecuteInEditMode]
    public class ResizeCanvasToBounds : MonoBehaviour
    {
        private PlaceableProp placeableProp;
        private Canvas canvas;
        private CanvasScaler canvasScaler;
        
        private void OnEnable()
        {
            canvas = GetComponent<Canvas>();
            canvasScaler = GetComponent<CanvasScaler>();
            placeableProp = GetComponentInParent<PlaceableProp>();

            if (!placeableProp)
            {
                Debug.LogError("Expected a PlaceableProp component in a parent");
            }
        }

        void Update()
        {
            if (!placeableProp)
            {
                return;
            }
            
            var rend = placeableProp.PropRenderer;
            if (!rend)
            {
                return;
            }
            
            var referencePixelsPerUnit = canvasScaler.referencePixelsPerUnit;
            var size = rend.bounds.size;

            // RGBD and Light props use fixed sizes instead of their renderer bounds.
            if (placeableProp.prop.mode == Prop.Mode.RGBD)
            {
                size = Vector3.one * 0.75f;
            }
            else if (placeableProp.prop.mode == Prop.Mode.Light)
            {
                size = Vector3.one * 0.35f;
            }
            
            // Each side is world size times reference pixels per unit; for example, 100 pixels per
            // unit and a size of 0.75 give 75 by 75. Abs keeps both sides nonnegative.
            canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(Mathf.Abs(referencePixelsPerUnit * size.x), Mathf.Abs(referencePixelsPerUnit * size.y));

        }
    }
}
