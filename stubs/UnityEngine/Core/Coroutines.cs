// Stand-in for the Unity engine: coroutines and the things they yield on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return keepWaiting;
		}

		public virtual void Reset()
		{
		}
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float waitUntil = -1f;

		public float waitTime { get; set; }

		public WaitForSecondsRealtime(float time)
		{
			waitTime = time;
		}

		public override bool keepWaiting
		{
			get
			{
				if (waitUntil < 0f)
					waitUntil = Time.realtimeSinceStartup + waitTime;
				if (Time.realtimeSinceStartup < waitUntil)
					return true;
				waitUntil = -1f;
				return false;
			}
		}
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;

		public WaitUntil(Func<bool> predicate)
		{
			this.predicate = predicate;
		}

		public override bool keepWaiting
		{
			get { return !predicate(); }
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public partial class AsyncOperation : YieldInstruction
	{
		internal Func<bool> doneWhen;
		bool done;

		public bool isDone
		{
			get
			{
				// The completed event fires only when something reads isDone, such as a coroutine
				// waiting on the operation. In Unity it fires when the operation finishes, even if
				// nothing polls it.
				if (!done && doneWhen != null && doneWhen())
				{
					done = true;
					completed?.Invoke(this);
				}
				return done;
			}
		}

		/// <summary>
		/// A handler added after the operation is done never runs here. In Unity such a handler is
		/// called at once.
		/// </summary>
		public event Action<AsyncOperation> completed;
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		object waitingOn;
		int yieldFrame;
		float resumeTime;
		internal bool done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
			stack.Push(routine);
		}

		internal void Stop()
		{
			done = true;
			stack.Clear();
		}

		/// <summary>Whether what the coroutine yielded on lets it go on now.</summary>
		internal bool Ready(bool endOfFrame)
		{
			if (done)
				return false;
			switch (waitingOn)
			{
				case WaitForEndOfFrame _:
					return endOfFrame;
				case WaitForSeconds _:
					return !endOfFrame && Time.time >= resumeTime && Time.frameCount > yieldFrame;
				case Coroutine c:
					return !endOfFrame && c.done;
				case AsyncOperation op:
					return !endOfFrame && op.isDone;
				case CustomYieldInstruction y:
					return !endOfFrame && Time.frameCount > yieldFrame && !y.keepWaiting;
				default:
					return !endOfFrame && Time.frameCount > yieldFrame;
			}
		}

		/// <summary>Runs the coroutine to its next yield.</summary>
		internal void Step()
		{
			while (!done && stack.Count > 0)
			{
				var top = stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Stop();
					return;
				}
				if (done)
					return;
				if (!moved)
				{
					stack.Pop();
					continue;
				}
				var y = top.Current;
				if (y is IEnumerator nested && !(y is CustomYieldInstruction))
				{
					stack.Push(nested);
					continue;
				}
				waitingOn = y;
				yieldFrame = Time.frameCount;
				if (y is WaitForSeconds w)
					resumeTime = Time.time + w.seconds;
				return;
			}
			done = true;
		}
	}
}
