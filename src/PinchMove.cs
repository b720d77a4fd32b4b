/*
 * Carries nearby objects along with this transform while it is enabled. On enable it collects
 * non-trigger colliders on layerMask within ObjectDetectionRadius and records each one's offset
 * from this transform; every LateUpdate reapplies those offsets, and disabling releases the
 * objects.
 */
using UnityEngine;

public class PinchMove : MonoBehaviour
{
    public float ObjectDetectionRadius = 0.2f;

    public bool onlyMoveFirst=true;
    public LayerMask layerMask;

    Collider[] results;
    int count;
    Vector3[] offsetPositions; 
    Quaternion[] offsetRotations;

    void OnEnable ()
    {
        // With onlyMoveFirst the buffer holds one collider, so only one overlap is kept; otherwise
        // the buffer holds up to twenty.
        results = new Collider[onlyMoveFirst ? 1 : 20];
        count = Physics.OverlapSphereNonAlloc(transform.position, ObjectDetectionRadius, results, (int)layerMask, QueryTriggerInteraction.Ignore);

        // The offset arrays only ever grow, so a later enable with fewer hits reuses them.
        if (offsetPositions == null || offsetPositions.Length < count)
        {
            System.Array.Resize(ref offsetPositions, count);
        }

        if (offsetRotations == null || offsetRotations.Length < count)
        {
            System.Array.Resize(ref offsetRotations, count);
        }

        for (int i = 0; i < count; i++)
        {
            // The position offset is kept in world space, so turning this transform rotates held
            // objects in place rather than swinging them around it.
            offsetPositions[i] = results[i].transform.position - transform.position;
            offsetRotations[i] = Quaternion.Inverse(transform.rotation) * results[i].transform.rotation;
        }
    }

    void LateUpdate()
    {
        for (int i = 0; i < count; i++)
        {
            results[i].transform.position = transform.position + offsetPositions[i];
            results[i].transform.rotation = transform.rotation * offsetRotations[i];
        }
    }

    void OnDisable()
    {
        count = 0;
    }
}
