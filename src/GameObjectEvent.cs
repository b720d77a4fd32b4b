/*
 * Concrete UnityEvent that carries a GameObject argument, so the event can be serialized as a
 * field.
 */
using UnityEngine;

[System.Serializable] public class GameObjectEvent : UnityEngine.Events.UnityEvent<GameObject> { }
