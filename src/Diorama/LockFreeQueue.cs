using System.Threading;

namespace Diorama
{
	public class SingleLinkNode<T>
	{
		public SingleLinkNode<T> Next;
		public T Item;
	}

	public static class SyncMethods
	{
		/// <summary>
		/// True when location held comparand, compared by reference, and was swapped.
		/// </summary>
		public static bool CAS<T>(ref T location, T comparand, T newValue) where T : class
		{
			return
				comparand ==
				Interlocked.CompareExchange(ref location, newValue, comparand);
		}
	}

	/// <summary>
	/// Stack of spare nodes. head is a sentinel whose Next is the top.
	/// </summary>
	public class LockFreeLinkPool<T>
	{
		private SingleLinkNode<T> head;

		public LockFreeLinkPool()
		{
			head = new SingleLinkNode<T>();
		}

		public void Push(SingleLinkNode<T> newNode)
		{
			// Clears the item so a pooled node does not keep it reachable.
			newNode.Item = default(T);

			do
			{
				newNode.Next = head.Next;
			}
			while (!SyncMethods.CAS<SingleLinkNode<T>>
					   (ref head.Next, newNode.Next, newNode));
		}

		public bool Pop(out SingleLinkNode<T> node)
		{
			do
			{
				node = head.Next;

				if (node == null)
				{
					return false;
				}

			}
			while (!SyncMethods.CAS<SingleLinkNode<T>>
					   (ref head.Next, node, node.Next));

			return true;
		}
	}

	/// <summary>
	/// head always points to a dummy node; the first item lives in head.Next. Dequeued dummies are
	/// not recycled through trash, since another thread may still hold one, and reusing it would
	/// let a compare-and-swap succeed on a stale node.
	/// </summary>
	public class LockFreeQueue<T>
	{
		private SingleLinkNode<T> head;
		private SingleLinkNode<T> tail;
		private LockFreeLinkPool<T> trash;

		public LockFreeQueue()
		{
			head = new SingleLinkNode<T>();
			tail = head;
			trash = new LockFreeLinkPool<T>();
		}

		public void Enqueue(T item)
		{
			SingleLinkNode<T> oldTail = null, oldTailNext;
			SingleLinkNode<T> newNode;

			if (!trash.Pop(out newNode))
			{
				newNode = new SingleLinkNode<T>();
			}
			else
			{
				newNode.Next = null;
			}

			newNode.Item = item;

			bool newNodeWasAdded = false;

			while (!newNodeWasAdded)
			{
				oldTail = tail;
				oldTailNext = oldTail.Next;

				if (tail == oldTail)
				{
					if (oldTailNext == null)
					{
						newNodeWasAdded = SyncMethods.CAS(
							ref tail.Next, null, newNode);
					}
					else
					{
						// tail lags behind an already linked node; help advance it, then retry.
						SyncMethods.CAS(
							ref tail, oldTail, oldTailNext);
					}
				}
			}

			// May fail when another thread has already advanced tail, which leaves the queue
			// consistent.
			SyncMethods.CAS(ref tail, oldTail, newNode);
		}

		public bool Dequeue(out T item)
		{
			item = default(T);

			SingleLinkNode<T> oldHead = null;

			bool haveAdvancedHead = false;

			while (!haveAdvancedHead)
			{
				oldHead = head;
				SingleLinkNode<T> oldTail = tail;
				SingleLinkNode<T> oldHeadNext = oldHead.Next;

				if (oldHead == head)
				{
					if (oldHead == oldTail)
					{
						if (oldHeadNext == null)
						{
							return false;
						}

						// The queue looks empty, but a node is already linked; advance tail before
						// retrying.
						SyncMethods.CAS(ref tail, oldTail, oldHeadNext);
					}
					else
					{
						// The item is read before the CAS. Afterwards another dequeuer may pass
						// this node.
						item = oldHeadNext.Item;

						haveAdvancedHead = SyncMethods.CAS(
							ref head, oldHead, oldHeadNext);

						// The dequeued node becomes the new dummy; the old one is left to the
						// garbage collector.
					}
				}
			}

			return true;
		}
	}
}
