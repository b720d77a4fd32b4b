/*
 * Mirrors another Holoplay every frame, in edit mode too: optionally its position, rotation and
 * scale, and, whenever a source is set, its fov, size and near and far clip factors onto the
 * Holoplay on this object.
 */
using UnityEngine;
using LookingGlass;

namespace Diorama
{
	[ExecuteInEditMode]
	public class CopyCapture : MonoBehaviour
	{
		public Holoplay holoplay;
		public bool copyTransform = true;

		private Holoplay me;

		private void OnEnable()
		{
			me = GetComponent<Holoplay>();
		}

		private void Update()
		{
			if (!holoplay)
				return;

			var t = holoplay.transform;

			if (copyTransform)
			{
				transform.position = t.position;
				transform.rotation = t.rotation;
				transform.localScale = t.localScale;
			}

			me.fov = holoplay.fov;
			me.size = holoplay.size;
			me.nearClipFactor = holoplay.nearClipFactor;
			me.farClipFactor = holoplay.farClipFactor;
		}
	}
}
