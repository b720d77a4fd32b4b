/*
 * Turns this object toward a point held in the Holoplay camera's local space, then flips it 180
 * degrees about its own X axis.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FloatingUIRotation : MonoBehaviour
{
    public Vector3 point = new Vector3(0, -0.9f, -2.08f);

    /// <summary>
    /// The camera field is static. It is shared by every instance and set on the first enable that
    /// finds a Holoplay; until then, Update does nothing.
    /// </summary>
    static Camera cam;

    private void OnEnable()
    {
        if (cam == null)
        {
            var holoplay = FindObjectOfType<LookingGlass.Holoplay>();
            if (holoplay)
            {
                cam = holoplay.cam;
            }
        }
    }

    void Update()
    {
        if (cam == null)
        {
            return;
        }

        transform.LookAt(cam.transform.TransformPoint(point), Vector3.up);
        transform.Rotate(180, 0, 0, Space.Self);
    }

    private void OnDrawGizmosSelected()
    {
        if (cam)
        {
            Gizmos.DrawWireSphere(cam.transform.TransformPoint(point), 0.15f);
        }
    }
}
