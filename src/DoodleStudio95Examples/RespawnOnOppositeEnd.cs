using UnityEngine;

namespace DoodleStudio95Examples
{
	[RequireComponent(typeof(BoxCollider))]
	public class RespawnOnOppositeEnd : MonoBehaviour
	{
		public Transform target;

		private BoxCollider boxCollider;
		private bool checkPositionConstantly;

		private void Start()
		{
			boxCollider = GetComponent<BoxCollider>();
			boxCollider.isTrigger = true;

			// Trigger callbacks need a Rigidbody involved, so a target without one is checked
			// every frame instead.
			checkPositionConstantly = target.GetComponent<Rigidbody>() == null;
		}

		private void Update()
		{
			if (checkPositionConstantly)
			{
				OnTargetExitsArea();
			}
		}

		private void OnTriggerExit(Collider c)
		{
			if (c.transform == target)
			{
				OnTargetExitsArea();
			}
		}

		/// <summary>
		/// Each axis is handled on its own, so leaving past a corner wraps on several axes. An axis
		/// past half the box's size is mirrored through the centre and shrunk by 1%, for example
		/// 0.6 in a box of size 1 becomes -0.594.
		/// </summary>
		private void OnTargetExitsArea()
		{
			Vector3 pos = transform.InverseTransformPoint(target.position);
			Vector3 half = boxCollider.size * 0.5f;

			if (Mathf.Abs(pos.x) > half.x)	pos.x *= -0.99f;
			if (Mathf.Abs(pos.y) > half.y)	pos.y *= -0.99f;
			if (Mathf.Abs(pos.z) > half.z)	pos.z *= -0.99f;
			
			target.position = transform.TransformPoint(pos);
		}
	}
}
