/*
 * Lets code without a MonoBehaviour start and stop coroutines on one shared component that is
 * created on first use and kept across scene loads.
 */
using System.Collections;
using UnityEngine;

namespace Diorama
{
	public class CoroutineStarter : MonoBehaviour
	{
		private static CoroutineStarter _instance;
		private static CoroutineStarter Instance
		{
			get
			{
				// AddComponent runs OnEnable at once, and OnEnable stores the new component in
				// _instance before the getter returns it.
				if (!_instance)
				{
					var g = new GameObject("CoroutineStarter");
					DontDestroyOnLoad(g);
					g.AddComponent<CoroutineStarter>();
				}
				return _instance;
			}
		}
		private static int activeCount;

		private void OnEnable()
		{
			_instance = this;
			activeCount++;
		}

		private void OnDisable()
		{
			activeCount--;
		}

		internal static Coroutine StartCoro(IEnumerator coro)
		{
			return Instance.StartCoroutine(coro);
		}

		internal static void StopCoro(Coroutine coroutine)
		{
			if (coroutine != null)
				Instance.StopCoroutine(coroutine);
		}
	}
}
