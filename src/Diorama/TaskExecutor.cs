/*
 * Queues coroutines under a lock, from any thread, and starts every queued one in the next Update
 * on this component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Diorama
{
	public class TaskExecutor : MonoBehaviour
	{
		Queue<IEnumerator> TaskQueue = new Queue<IEnumerator>();
		object _queueLock = new object();

		private void Update()
		{
			lock (_queueLock)
			{
				while (TaskQueue.Count > 0)
				{
					var coroutine = TaskQueue.Dequeue();
					try
					{
						StartCoroutine(coroutine);
					}
					catch (System.Exception e)
					{
						Debug.LogException(e);
					}
				}
			}
		}

		public void ScheduleCoroutine(IEnumerator newTask)
		{
			lock (_queueLock)
			{
				// At 100 pending tasks, a new one is dropped with an error log.
				if (TaskQueue.Count < 100)
				{
					TaskQueue.Enqueue(newTask);
				}
				else
				{
					Debug.LogError("too many tasks");
				}
			}
		}
	}
}
