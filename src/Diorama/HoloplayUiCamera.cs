/*
 * Keeps a UI camera matched to the Holoplay camera. It draws nothing itself, because its culling
 * mask is 0 and it clears to a solid color. Each frame it copies the near plane and field of view
 * and sits camDist behind the main camera along world negative z with the same rotation. It also
 * runs in edit mode. With verbose logging in play mode, it logs the hierarchy path of the object
 * under the pointer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Diorama
{
[RequireComponent(typeof(Camera))]
[ExecuteInEditMode]
public class HoloplayUICamera : MonoBehaviour {
	[System.NonSerialized]
	Camera cam;

	public LookingGlass.Holoplay holoplay;

	void OnEnable() {
		cam = GetComponent<Camera>();
		cam.cullingMask = 0;
		cam.clearFlags = CameraClearFlags.SolidColor;
	}

	void Update() {
		if (!holoplay)
			return;
		Camera main = holoplay.cam;
		if (!main)
			return;

        cam.nearClipPlane = main.nearClipPlane;
        cam.fieldOfView = main.fieldOfView;

        transform.position = main.transform.position + new Vector3(0, 0, -holoplay.camDist);
        transform.rotation = main.transform.rotation;

        if (UIState.VerboseLogging && Application.isPlaying)
        {
            var ray = cam.ScreenPointToRay(Input.mousePosition);
            var pointerData = CustomInputModule.current.GetPointerData();
            if (pointerData != null)
            {
                var hit = pointerData.pointerCurrentRaycast.gameObject;
                if (hit)
                {
                    Debug.Log( "pointerData.pointerCurrentRaycast.gameObject: " + GetObjectNamesInHierarchy(hit.transform) );
                }
            }
        }
	}

    /// <summary>
    /// Builds a root-first path such as "Canvas-&gt;Panel-&gt;Button" by walking up through the
    /// parents.
    /// </summary>
    private static string GetObjectNamesInHierarchy(Transform obj)
    {
        if (obj == null)
            return "<null>";

        List<string> list = new List<string>();
        while (obj != null)
        {
            list.Insert(0, obj.name);
            obj = obj.parent;
        }
        return System.String.Join("->", list);
    }
}
}
