/*
 * Spawns wormPrefab at random points inside the attached BoxCollider's extent, forever, at random
 * intervals scaled by spawnFrequency.
 */
using System.Collections;
using UnityEngine;

namespace DoodleStudio95Examples
{
	[RequireComponent(typeof(BoxCollider))]
	public class WormArea : MonoBehaviour
	{
		public GameObject wormPrefab;
		public float spawnFrequency = 1f;

		private void Start()
		{
			StartCoroutine(SpawnSequence());
		}

		private IEnumerator SpawnSequence()
		{
			while (true)
			{
				// Integer Random.Range excludes its max, so the base wait is 5 to 9 seconds;
				// spawnFrequency 2 gives 2.5 to 4.5, and values under 0.001 are clamped to avoid
				// division by zero.
				float waitTime = Random.Range(5, 10) / Mathf.Max(spawnFrequency, 0.001f);
				float t = Time.time;
				while ((Time.time - t) < waitTime)
				{
					yield return 0;
				}
				SpawnWorm();
			}
		}

		private void SpawnWorm()
		{
			var box = GetComponent<BoxCollider>();
			Vector3 position = new Vector3
			(
				Random.Range(-1f, 1f) * box.size.x * 0.5f,
				Random.Range(-1f, 1f) * box.size.y * 0.5f,
				Random.Range(-1f, 1f) * box.size.z * 0.5f
			);

			// TransformPoint turns the local offset into world space, so the area follows the
			// object's position, rotation and scale.
			Instantiate(wormPrefab, transform.TransformPoint(position), Quaternion.identity);
		}
	}
}
