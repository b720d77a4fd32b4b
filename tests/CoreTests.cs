/*
 * Tests small Diorama components and utilities. Some build objects into the running scene with
 * Host.Build and step it with Script or Host.Frame; others call the code directly from the test.
 * Each test checks observable state after a known number of steps.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Diorama;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class CoreTests : EngineTest
	{
		[Fact]
		public void CycleStageTabMovesToTheNextStageAndWraps()
		{
			GameObject[] stages = null;
			Host.Build(() =>
			{
				stages = new[] { new GameObject("A"), new GameObject("B"), new GameObject("C") };
				var cycle = new GameObject("Cycle").AddComponent<CycleStage>();
				cycle.stages = stages;
				cycle.useTab = true;
			});
			Script("wait 1");
			// After one wait, only the last stage, C, is active; each Tab moves on one stage and
			// wraps from C to A.
			Assert.Equal(new[] { false, false, true }, stages.Select(s => s.activeSelf));
			Script("key Tab", "wait 1");
			Assert.Equal(new[] { true, false, false }, stages.Select(s => s.activeSelf));
			Script("key Tab", "wait 1");
			Assert.Equal(new[] { false, true, false }, stages.Select(s => s.activeSelf));
		}

		[Fact]
		public void PrefTesterWritesAChangedValueToPlayerPrefs()
		{
			PrefTester tester = null;
			Host.Build(() =>
			{
				tester = new GameObject("Prefs").AddComponent<PrefTester>();
				tester.prefName = "volume";
			});
			Script("wait 2");
			// There is no key yet because the value has not changed.
			Assert.False(PlayerPrefs.HasKey("volume"));
			tester.value = 7;
			Script("wait 1");
			Assert.Equal(7, PlayerPrefs.GetInt("volume"));
			PlayerPrefs.Reload();
			// Reload reads the stored prefs back, showing the 7 was saved and not only cached.
			Assert.Equal(7, PlayerPrefs.GetInt("volume"));
		}

		[Fact]
		public void GuidsHaveTwelveCharactersFromThePool()
		{
			var ids = Enumerable.Range(0, 200).Select(_ => GUIDUtils.New()).ToList();
			// The pool leaves out lowercase i and uppercase Z, and all 200 ids must differ.
			Assert.All(ids, id => Assert.Matches("^[a-hj-zA-Y0-9]{12}$", id));
			Assert.Equal(ids.Count, ids.Distinct().Count());
			Assert.Equal(5, GUIDUtils.Generate(5).Length);
		}

		[Fact]
		public void LockFreeQueueKeepsEachProducersOrder()
		{
			var queue = new LockFreeQueue<(int producer, int n)>();
			Parallel.For(0, 4, p =>
			{
				for (int i = 0; i < 2000; i++)
					queue.Enqueue((p, i));
			});
			// last holds each producer's previous n, and every dequeued item must follow it by
			// exactly one; 4 producers of 2000 give 8000 items.
			var last = new[] { -1, -1, -1, -1 };
			int count = 0;
			while (queue.Dequeue(out var item))
			{
				Assert.Equal(last[item.producer] + 1, item.n);
				last[item.producer] = item.n;
				count++;
			}
			Assert.Equal(8000, count);
		}

		[Fact]
		public void InputStateKeepsTheFirstCallOfAFrame()
		{
			var seen = new List<InputState>();
			Host.Build(() => new GameObject("Probe").AddComponent<InputProbe>().seen = seen);
			Script("wait 1", "down 0");
			Host.Frame();
			Input.Release(0);
			Host.Frame();
			Assert.True(seen[1].leftDown && seen[1].left);
			// seen[1] and seen[2] are the two reads of one frame; the Release between them does
			// not change the second read.
			Assert.Equal(seen[1], seen[2]);
			// The next frame reports the release as an up, with the button no longer held.
			Assert.True(seen[3].leftUp && !seen[3].left);
			Assert.False(seen[3].leftDown);
		}

		class InputProbe : MonoBehaviour
		{
			public List<InputState> seen;

			void Update()
			{
				seen.Add(InputState.Get());
				// On the second frame, the button is released inside Update and the state is read
				// again.
				if (Time.frameCount == 2)
				{
					Input.Release(0);
					seen.Add(InputState.Get());
				}
			}
		}

		[Fact]
		public void TaskExecutorRunsQueuedTasksAndDropsPast100()
		{
			TaskExecutor executor = null;
			Host.Build(() => executor = new GameObject("Tasks").AddComponent<TaskExecutor>());
			int ran = 0;
			IEnumerator Task()
			{
				yield return null;
				ran++;
			}
			// 150 coroutines are queued from parallel threads, and each increments ran after one
			// yield; only 100 of them run.
			Parallel.For(0, 150, _ => executor.ScheduleCoroutine(Task()));
			Script("wait 3");
			Assert.Equal(100, ran);
		}
	}
}
