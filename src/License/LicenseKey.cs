/*
 * The licence check: asks the SOLNOTEC licence service whether the applied key licenses this
 * product (setID, by default the assembly's name) in its bundle (setBundle), again every given
 * number of seconds; onLicensed follows each check.
 */
using System;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.License {
	public class LicenseKey : IDisposable {
		private readonly Timer _timer;
		private readonly int _period;
		private string _id, _bundle, _key;
		private bool _started;

		public LicenseKey(Assembly assembly, int seconds) {
			_id = assembly.GetName().Name;
			_period = seconds * 1000;
			_timer = new Timer(check, null, Timeout.Infinite, _period);
		}

		public bool isLicensed { get; private set; }
		public Action onLicensed;

		public void setID(string id) {
			_id = id ?? _id;
		}
		public void setBundle(string bundle) {
			_bundle = bundle;
		}
		/// <summary>
		/// hasKey: the page has a key item; changed: its key changed. A changed key, or the first
		/// one, is checked at once and then every period.
		/// </summary>
		public void applyKey(bool hasKey, bool changed, string key) {
			_key = hasKey ? key : null;
			if (changed || !_started) {
				_started = true;
				check(null);
				_timer.Change(_period, _period);
			}
		}
		private void check(object state) {
			string key = _key;
			isLicensed = !string.IsNullOrEmpty(key) && LicenseService.check(_id, _bundle, key);
			onLicensed?.Invoke();
		}
		public void Dispose() {
			_timer.Dispose();
		}
	}
}
