/*
 * A polling timer: Start(seconds) calls onTimedout every period on a timer thread, and Failed()
 * brings the next call forward to a back-off delay. Polling objects and queues belong to a scope,
 * the ambient one when they are made, and release(scope) disposes all that belong to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Support {
	public class SOLNOTECPolling : IDisposable {
		[ThreadStatic]
		public static object ambient;
		private static readonly Dictionary<IDisposable, object> owned = new Dictionary<IDisposable, object>();

		internal static void own(IDisposable item, object scope) {
			lock (owned) {
				if (scope == null) {
					owned.Remove(item);
				} else {
					owned[item] = scope;
				}
			}
		}
		public static void release(object scope) {
			List<IDisposable> items;
			lock (owned) {
				items = owned.Where(kvp => kvp.Value == scope).Select(kvp => kvp.Key).ToList();
			}
			foreach (IDisposable item in items) {
				item.Dispose();
			}
		}

		public SOLNOTECPolling() {
			scope = ambient;
		}

		private object _scope;
		public object scope {
			get { return _scope; }
			set { _scope = value; own(this, value); }
		}
		public Action onTimedout;
		public Action<string, Exception> onException;
		/// <summary>
		/// The longest back-off, in seconds.
		/// </summary>
		public int backoffMaximum = 900;
		private readonly object _lock = new object();
		private Timer _timer;
		private int _period = Timeout.Infinite;
		private int _backoff;

		public void Start(int seconds) {
			lock (_lock) {
				_period = seconds * 1000;
				_timer?.Dispose();
				_timer = new Timer(timedout, null, _period, _period);
			}
		}
		/// <summary>
		/// The next call comes after a back-off of 1 s, doubled with each further Failed() up to
		/// backoffMaximum; then the period goes on.
		/// </summary>
		public void Failed() {
			lock (_lock) {
				_backoff = _backoff == 0 ? 1 : Math.Min(_backoff * 2, backoffMaximum);
				_timer?.Change(_backoff * 1000, _period);
			}
		}
		private void timedout(object state) {
			try {
				onTimedout?.Invoke();
			} catch (Exception e) {
				onException?.Invoke("SOLNOTECPolling", e);
			}
		}
		public void Dispose() {
			own(this, null);
			lock (_lock) {
				_timer?.Dispose();
				_timer = null;
			}
		}
	}
}
