/*
 * A bounded blocking queue. One semaphore counts free slots and the other counts queued items, so
 * Enqueue waits while the queue is full and Dequeue waits while it is empty.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace NetFSTools
{
	public class ResourceQueue<T>
	{
		private readonly Queue<T> __RelatedQueue = new Queue<T>();
		private Semaphore __EnqueueSemaphore, __DequeueSemaphore;

		//resourceCount resource available for queue
		public ResourceQueue(UInt32 ResourceCount)
		{
			// A count of 0 makes the Semaphore constructor throw, because its maximum must be at
			// least 1.
			__EnqueueSemaphore = new Semaphore((int)ResourceCount, (int)ResourceCount);
			__DequeueSemaphore = new Semaphore(0, (int)ResourceCount);
		}


		public Int32 Count
		{
			get { return __RelatedQueue.Count; }
		}

		public void Enqueue(T Resource)
		{
			__EnqueueSemaphore.WaitOne();
			lock (__RelatedQueue)
				__RelatedQueue.Enqueue(Resource);
			__DequeueSemaphore.Release();
		}

		public T Dequeue()
		{
			__DequeueSemaphore.WaitOne();
			T result;
			lock (__RelatedQueue)
				result = __RelatedQueue.Dequeue();
			__EnqueueSemaphore.Release();
			return result;
		}
	}
}
