/*
 * Applies the WebP performance defaults on enable, then activates each direct child after
 * initialDelaySeconds of scaled game time.
 */
using UnityEngine;
using TMPro;

using Diorama;
using System.Collections;

namespace Diorama
{
	public class PerfTest : MonoBehaviour
	{
		public float initialDelaySeconds = 1f;

		void OnEnable()
		{
			UIState.SetupWebPPerformanceDefaults();
		}

		IEnumerator Start()
		{
			yield return new WaitForSeconds(initialDelaySeconds);

			foreach (Transform child in transform)
			{
				child.gameObject.SetActive(true);
			}
		}

	}
}
