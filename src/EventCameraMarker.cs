/*
 * Holds no data or behaviour; adding it only tags a GameObject with this component type.
 */
using UnityEngine;

public class EventCameraMarker : MonoBehaviour {}
