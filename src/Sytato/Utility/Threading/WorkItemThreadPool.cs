using System;
using System.Collections.Generic;
using System.Threading;

namespace Sytato.Utility.Threading
{
	/// <summary>
	/// Runs work items on the system thread pool, at most Environment.ProcessorCount at once and the rest in
	/// the order queued. CancelAll drops the items that have not started; WaitForAll waits for the others.
	/// </summary>
	public sealed class WorkItemThreadPool
	{
		public void QueueUserWorkItem(WaitCallback callback)
		{
			lock (m_lock)
			{
				m_queue.Enqueue(callback);
				StartNext();
			}
		}

		/// <summary>
		/// Drops the queued work items that have not started yet.
		/// </summary>
		public void CancelAll()
		{
			lock (m_lock)
				m_queue.Clear();
		}

		/// <summary>
		/// Waits until no work item is queued or running, or until the timeout; returns false on timeout.
		/// </summary>
		public bool WaitForAll(TimeSpan timeout)
		{
			DateTime dtEnd = DateTime.UtcNow + timeout;
			lock (m_lock)
			{
				while (m_nRunning != 0 || m_queue.Count != 0)
				{
					TimeSpan tsLeft = dtEnd - DateTime.UtcNow;
					if (tsLeft <= TimeSpan.Zero)
						return false;
					Monitor.Wait(m_lock, tsLeft);
				}
			}
			return true;
		}

		// Called with m_lock held.
		private void StartNext()
		{
			if (m_nRunning < Environment.ProcessorCount && m_queue.Count != 0)
			{
				m_nRunning++;
				ThreadPool.QueueUserWorkItem(Run, m_queue.Dequeue());
			}
		}

		private void Run(object objCallback)
		{
			try
			{
				((WaitCallback) objCallback)(null);
			}
			finally
			{
				lock (m_lock)
				{
					m_nRunning--;
					StartNext();
					Monitor.PulseAll(m_lock);
				}
			}
		}

		private readonly object m_lock = new object();
		private readonly Queue<WaitCallback> m_queue = new Queue<WaitCallback>();
		private int m_nRunning;
	}
}
