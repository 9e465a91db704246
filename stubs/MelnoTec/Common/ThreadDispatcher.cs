// Stand-in for MelnoTec.Common.ThreadDispatcher (maker's worker-thread dispatcher): runs queued delegates one after another on its own thread.
using System;
using System.Collections.Generic;
using System.Threading;

namespace MelnoTec.Common
{
	public class ThreadDispatcher
	{
		private readonly Queue<Action> m_queue = new Queue<Action>();
		private readonly Thread m_thread;
		private bool m_busy;

		public ThreadDispatcher(string name) : this(false, name) { }

		/// <param name="sta">Run the thread in a single-threaded apartment (for COM/shell work).</param>
		public ThreadDispatcher(bool sta, string name)
		{
			m_thread = new Thread(Run) { IsBackground = true, Name = name };
			if (sta)
				m_thread.SetApartmentState(ApartmentState.STA);
			m_thread.Start();
		}

		public string Name => m_thread.Name;

		/// <summary>True when the caller is not the dispatcher's thread.</summary>
		public bool InvokeRequired => Thread.CurrentThread != m_thread;

		private void Run()
		{
			while (true)
			{
				Action a;
				lock (m_queue)
				{
					m_busy = false;
					Monitor.PulseAll(m_queue);
					while (m_queue.Count == 0)
						Monitor.Wait(m_queue);
					a = m_queue.Dequeue();
					m_busy = true;
				}
				try { a(); }
				catch (Exception ex) { Logging.WriteException(ex); }
			}
		}

		private void Enqueue(Action a)
		{
			lock (m_queue)
			{
				m_queue.Enqueue(a);
				Monitor.PulseAll(m_queue);
			}
		}

		/// <summary>Queues the delegate; returns at once.</summary>
		public void BeginInvoke(Delegate method, params object[] args) => Enqueue(() => method.DynamicInvoke(args ?? new object[0]));

		/// <summary>Runs the delegate on the dispatcher's thread and returns its result (exceptions pass to the caller).</summary>
		public object Invoke(Delegate method, params object[] args)
		{
			if (!InvokeRequired)
				return method.DynamicInvoke(args ?? new object[0]);
			object result = null;
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Enqueue(() =>
				{
					try { result = method.DynamicInvoke(args ?? new object[0]); }
					catch (System.Reflection.TargetInvocationException ex) { error = ex.InnerException ?? ex; }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null)
				throw new ContainerException(error);
			return result;
		}

		/// <summary>Waits until the queue is empty and idle; false on timeout.</summary>
		public bool WaitForFinish(int timeoutMs)
		{
			if (!InvokeRequired) return m_queue.Count == 0;
			var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			lock (m_queue)
			{
				while (m_queue.Count > 0 || m_busy)
				{
					int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
					if (timeoutMs >= 0 && left <= 0) return false;
					Monitor.Wait(m_queue, timeoutMs < 0 ? 100 : Math.Min(left, 100));
				}
			}
			return true;
		}
	}
}
