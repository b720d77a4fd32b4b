/*
 * Each LateUpdate makes this object follow a target RectTransform, unless target is unset. It can
 * place the object at the target pushed along the target's forward axis by offset, copy the
 * target's rotation, and scale to match the target's size.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CopyRectTransform : MonoBehaviour
{
    public RectTransform target;
    public Vector2 margin = Vector2.zero;

    public bool copyPosition = true;
    public float offset = -0.020f;

    public bool copyRotation = true;

    public bool copyScale = true;
    public float targetScale = 0.01f;

    static Vector3[] _corners;

    private void LateUpdate()
    {
        if (target == null)
        {
            return;
        }
        if (copyPosition)
        {
            transform.position = target.position + target.forward * offset;
        }

        if (copyRotation)
        {
            transform.rotation = target.rotation;
        }

        if (copyScale)
        {
            // The corner buffer is static, so every instance shares one four-element array instead
            // of allocating each frame.
            if (_corners == null) _corners = new Vector3[0];
            System.Array.Resize(ref _corners, 4);
            target.GetLocalCorners(_corners);
            // Corners 0 and 2 are bottom-left and top-right, so their difference is the rect's
            // width and height; a 200 by 100 rect with targetScale 0.01 gives scale 2 by 1.
            transform.localScale = new Vector3((_corners[2].x - _corners[0].x + margin.x) * targetScale, (_corners[2].y - _corners[0].y + margin.y) * targetScale, 1.0f);
        }
    }
}
