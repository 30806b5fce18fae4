/*
 * Runs queued delegates one at a time on whichever thread calls Run, while other threads call
 * Invoke to queue a delegate and block until it has run. The linked list, locked on itself, is the
 * only state the two sides share, and InvokeShutdown sets a volatile flag that ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BelbeTra.VendingMachines.Tagging.Core
{
	public class EventQueue
	{
		private volatile bool _isShuttingDown;
		private Thread _runningThread;

		private readonly LinkedList<EventData> _events;

		public EventQueue()
		{
			_events = new LinkedList<EventData>();
		}

		public void Run()
		{
			// Recorded so CheckAccess can tell whether the caller is the thread that drains the
			// queue.
			_runningThread = Thread.CurrentThread;
			// ReSharper disable LoopVariableIsNeverChangedInsideLoop
			while (!_isShuttingDown)
				// ReSharper restore LoopVariableIsNeverChangedInsideLoop
			{
				lock (_events)
				{
					// The item stays at the head while it runs and is removed only after its event
					// is set, all under the lock, so Invoke callers wait to enqueue meanwhile.
					var node = _events.First;
					if (node != null)
					{
						node.Value.Function.DynamicInvoke(node.Value.Parameters);
						if (node.Value.Executed != null)
						{
							node.Value.Executed.Set();
						}
						_events.RemoveFirst();
					}
				}
			}
		}

		public bool CheckAccess()
		{
			return Thread.CurrentThread == _runningThread;
		}

		public void InvokeShutdown()
		{
			_isShuttingDown = true;
		}

		/// <summary>
		/// Blocks until Run has executed the item, so a call from the Run thread itself never
		/// returns.
		/// </summary>
		public void Invoke(Delegate func, params object[] parameters)
		{
			var executed = new ManualResetEvent(false);
			lock (_events)
			{
				_events.AddLast(new EventData
				{
					Function = func,
					Parameters = parameters,
					Executed = executed
				});
			}
			executed.WaitOne();
			executed.Dispose();
		}

		private struct EventData
		{
			public Delegate Function;
			public object[] Parameters;
			public ManualResetEvent Executed;
		}
	}
}
