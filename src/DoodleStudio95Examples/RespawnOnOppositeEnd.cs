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
		/// past 0.5 is mirrored through the centre and shrunk by 1%, for example 0.6 becomes
		/// -0.594.
		/// </summary>
		private void OnTargetExitsArea()
		{
			Vector3 pos = transform.InverseTransformPoint(target.position);
			pos.Scale(boxCollider.size);

			if (Mathf.Abs(pos.x) > 0.5f)	pos.x *= -0.99f;
			if (Mathf.Abs(pos.y) > 0.5f)	pos.y *= -0.99f;
			if (Mathf.Abs(pos.z) > 0.5f)	pos.z *= -0.99f;
			
			target.position = transform.TransformPoint(pos);
		}
	}
}
