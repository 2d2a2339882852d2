/*
 * A producer/consumer queue: one worker thread of the given priority hands each item, in order, to
 * onDequeued; a throw goes to onException and the worker goes on. The queue belongs to the
 * SOLNOTECPolling scope that is ambient when it is made.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support {
	public class PCQueue<T> : IDisposable {
		private readonly string _name;
		private readonly BlockingCollection<T> _items;
		private readonly Thread _worker;
		private volatile bool _dropping;
		public Action<T> onDequeued;
		public Action<string, Exception> onException;

		public PCQueue(string name, ThreadPriority priority, int capacity) {
			_name = name;
			_items = new BlockingCollection<T>(capacity);
			_worker = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
			_worker.Start();
			SOLNOTECPolling.own(this, SOLNOTECPolling.ambient);
		}

		/// <summary>
		/// False when the queue is full or stopped.
		/// </summary>
		public bool TryEnqueue(T item) {
			try {
				return _items.TryAdd(item);
			} catch (InvalidOperationException) {
				return false;
			}
		}
		/// <summary>
		/// Stops taking items. With drain the worker first finishes what is queued and is waited
		/// for; without, what is still queued is dropped.
		/// </summary>
		public void Stop(bool drain) {
			if (!drain) {
				_dropping = true;
			}
			_items.CompleteAdding();
			if (drain && Thread.CurrentThread != _worker) {
				_worker.Join();
			}
		}
		public void Dispose() {
			SOLNOTECPolling.own(this, null);
			Stop(true);
		}

		private void run() {
			foreach (T item in _items.GetConsumingEnumerable()) {
				if (_dropping) {
					continue;
				}
				try {
					onDequeued?.Invoke(item);
				} catch (Exception e) {
					onException?.Invoke(_name, e);
				}
			}
		}
	}
}
