/*
 * Each LateUpdate moves this RectTransform's anchored position to the mouse's screen-pixel
 * position.
 */
using UnityEngine;
[ExecuteInEditMode]
public class CursorOverlay : MonoBehaviour
{
    RectTransform rt;
    void OnEnable()
    {
        rt = GetComponent<RectTransform>();
    }
    void LateUpdate()
    {
        rt.anchoredPosition = Input.mousePosition;
    }
}
