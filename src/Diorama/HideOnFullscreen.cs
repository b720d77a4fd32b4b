/*
 * An empty MonoBehaviour with no fields or methods of its own.
 */
using UnityEngine;

namespace Diorama {
	public class HideOnFullscreen : MonoBehaviour {
	}
}
