/*
 * Hosts a driver extension: the constructor wires up settings, the debug switch, the licence and
 * the configuration hooks, and the rest manages reconnects and configuration results. Reconnects
 * come in two forms that share linkLock and a sequence counter. linkAgain schedules a retry
 * through a polling timer, and linkInBackground runs keyed work on a worker queue. linkDone, a key
 * change or Dispose bumps the counter so stale work is dropped. ApplyConfigurationItems passes
 * licence key changes to the LicenseKey and can hide first-time communication errors while a retry
 * is pending, and debug switch changes reach the virtual debuggingChanged through
 * establishDebugging(bool).
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.SDK.Host {
	public class CPLLCSDKExtension : CPLLCSDKExtensionBase, ICPLLCOwner {
		/// <summary>
		/// SOLNOTECPolling.ambient is set before anything else, so polling objects created during
		/// construction see this instance; failures in the body are reported through onException
		/// instead of being thrown.
		/// </summary>
		protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) : base(args, resources, "2026.04.14.FRI.17:00") {
			SOLNOTECPolling.ambient = this;
			try {

				Entity = this;
				Base = this;
				Device = device;
				Settings = settings;
				_module = module;

				// nativePools always returns false, so useNativePools is false.
				setNativePools(nativePools(args));

				_debugger = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
				
				onConsole = logToDebugger;
				isTesting = _debugger.isOn;
				Settings.isTesting = isTesting;

				// Without a UI the property pages are removed.
				if (!Settings.hasUi) {
					removePropertiesUI();
				}

				onConsole?.Invoke(string.Format("testing={0}", isTesting));

				establishLicense();
				establishDebugging();
			} catch (Exception e) {
				onException("SOLNOTEC SDK Extension (CPLLCSDKExtension)", e);
			}
		}

		private LicenseKey _licenseRegister;
		private SOLNOTECDebugSwitch _debugger;
		internal LicenseKey licenseRegister() { return _licenseRegister; }
		internal void licenseRegister(LicenseKey v) { _licenseRegister = v;  }
		internal SOLNOTECDebugSwitch debugger() { return _debugger; }
		internal void debugger(SOLNOTECDebugSwitch v) { _debugger = v; }
		internal SOLNOTECLogger logger() { return debugger().Logger; }

		private bool _isLicenseManager;
		public bool isLicenseManager {
			get { return _isLicenseManager; }
		}
		private void setLicenseManager(bool v) { _isLicenseManager = v; }

		private bool _nativePools;
		public bool useNativePools {
			get { return _nativePools; }
		}
		private void setNativePools(bool v) { _nativePools = v; }

		/// <summary>
		/// Tears down in order: licence and debug switch first, then dispose(true) closes the
		/// reconnect machinery so no later linkAgain or linkInBackground call is accepted, then
		/// this instance is released from SOLNOTECPolling before the base disposal.
		/// </summary>
		public override void Dispose() {
			onConsole?.Invoke("CPLLCSDKExtension.Dispose()");

			licenseRegister()?.Dispose();
			debugger()?.Dispose();
			dispose(true);
			SOLNOTECPolling.release(this);

			base.Dispose();
		}

		private readonly object linkLock = new object();
		private SOLNOTECPolling linkPolling;
		/// <summary>
		/// linkSequence is bumped by every cancel or key change; scheduled work carries the value
		/// it saw and is skipped if that no longer matches. inLinkThread and inLinkSequence record
		/// which thread is running a link and under which sequence.
		/// </summary>
		private int linkSequence = 0;
		private int inLinkSequence;
		private Thread inLinkThread;
		/// <summary>
		/// Set only by dispose(true); once set, no new link work is scheduled or run.
		/// </summary>
		private volatile bool linkClosed;
		private PCQueue<Tuple<string, Action>> linkBackgroundQueue;
		/// <summary>
		/// Key of the current background link; queued work under any other key is dropped when
		/// dequeued.
		/// </summary>
		private volatile string linkBackgroundKey;
		/// <summary>
		/// Schedules link to run again through the polling timer. The timer is created and started
		/// only on the first call; later calls only swap its callback and call Failed(), so
		/// repeated calls reuse one timer.
		/// </summary>
		protected void linkAgain(Action link) {
			onConsole?.Invoke("CPLLCSDKExtension.linkAgain()");
			lock (linkLock) {
				if (linkClosed) { return; }
				// If this is called from inside a running link whose sequence was superseded by
				// another thread, for example by Dispose or a new background key, the call is
				// ignored so the cancelled link cannot reschedule itself.
				if (object.ReferenceEquals(inLinkThread, Thread.CurrentThread) && inLinkSequence != linkSequence) {
					onConsole?.Invoke("CPLLCSDKExtension.linkAgain() shortcut link has called linkAgain()!");
					return;
				}
				int sequence = linkSequence;
				bool created = linkPolling == null;
				if (created) {
					linkPolling = new SOLNOTECPolling();
					linkPolling.scope = this;
					linkPolling.onException = onException;
					linkPolling.backoffMaximum = 900;
				}
				// The callback captures the sequence seen now; if linkDone or a key change bumps
				// linkSequence before the timer fires, linkAttempt returns without running link.
				linkPolling.onTimedout = delegate () { linkAttempt(link, sequence); };
				if (created) {
					linkPolling.Start(60);
				}
				linkPolling.Failed();
			}
		}
		/// <summary>
		/// Runs a scheduled link only while the extension is open and its sequence is still
		/// current. This thread is marked as the link thread for the duration, so nested linkAgain
		/// calls can be checked, and its own mark is cleared even if link throws.
		/// </summary>
		private void linkAttempt(Action link, int sequence) {
			onConsole?.Invoke(string.Format("linkAttempt({0})", sequence));
			lock (linkLock) {
				if (linkClosed || sequence != linkSequence) { return; }
				inLinkThread = Thread.CurrentThread;
				inLinkSequence = sequence;
			}
			try {
				link?.Invoke();
			} finally {
				lock (linkLock) {
					if (object.ReferenceEquals(inLinkThread, Thread.CurrentThread)) {
						inLinkThread = null;
					}
				}
			}
		}

		/// <summary>
		/// Stops retrying after a successful link without closing: the polling timer is discarded,
		/// but the background queue stays and linkAgain can still be called later.
		/// </summary>
		protected void linkDone() {
			onConsole?.Invoke("CPLLCSDKExtension.linkDone()");
			dispose(false);
		}
		/// <summary>
		/// close=true (from Dispose) marks the extension closed and also stops the background
		/// queue; close=false only cancels pending retries.
		/// </summary>
		private void dispose(bool close) {
			onConsole?.Invoke(string.Format("dispose({0})", close));
			SOLNOTECPolling p;
			PCQueue<Tuple<string, Action>> q = null;
			lock (linkLock) {
				if (close) {
					linkClosed = true;
				}
				linkSequence++;
				// A link that cancels itself keeps its in-link sequence current, so the shortcut
				// check in linkAgain does not stop it from scheduling a fresh retry.
				if (object.ReferenceEquals(inLinkThread, Thread.CurrentThread)) {
					inLinkSequence = linkSequence;
				}
				p = linkPolling;
				linkPolling = null;
				if (close) {
					q = linkBackgroundQueue;
					linkBackgroundQueue = null;
				}
			}
			// The timer and queue are stopped outside linkLock, after their references were
			// cleared under it.
			p?.Dispose();
			q?.Stop(false);
		}

		protected string linkedKey { get { return linkBackgroundKey; } }
		/// <summary>
		/// Runs link on a background worker queue under key. A different key cancels any pending
		/// retry and all older queued work; the same key only queues another run. The queue is
		/// created on first use.
		/// </summary>
		protected void linkInBackground(string key, Action link) {
			onConsole?.Invoke("CPLLCSDKExtension.linkInBackground(" + key);
			SOLNOTECPolling old = null;
			lock (linkLock) {
				if (linkClosed) { return; }
				if (object.ReferenceEquals(inLinkThread, Thread.CurrentThread) && inLinkSequence != linkSequence) {
					onConsole?.Invoke("CPLLCSDKExtension.linkInBackground(" + key + ") shortcut link has called linkAgain()!");
					return;
				}
				if (key != linkBackgroundKey) {
					linkSequence++;
					if (object.ReferenceEquals(inLinkThread, Thread.CurrentThread)) {
						inLinkSequence = linkSequence;
					}
					old = linkPolling;
					linkPolling = null;
				}
				linkBackgroundKey = key;
				if (linkBackgroundQueue == null) {
					// SOLNOTECPolling.ambient points at this instance while the queue is built and
					// is restored afterwards, even if construction throws.
					object prev = SOLNOTECPolling.ambient;
					try {
						SOLNOTECPolling.ambient = this;
						linkBackgroundQueue = new PCQueue<Tuple<string, Action>>(_module + ":linkInBackground", ThreadPriority.Normal, 100);
						linkBackgroundQueue.onDequeued = runInBackground;
						linkBackgroundQueue.onException = onException;
					} finally {
						SOLNOTECPolling.ambient = prev;
					}
				}
				// If TryEnqueue refuses the item, it is logged and dropped.
				if (!linkBackgroundQueue.TryEnqueue(Tuple.Create(key, link))) {
					onConsole?.Invoke("CPLLCSDKExtension.linkInBackground(" + key + ") failed to enqueue!");
				}
			}
			old?.Dispose();
		}
		/// <summary>
		/// Skips work queued under a key other than the current one, or after closing; e.g.
		/// queueing "A" then "B" before the worker runs makes the "A" item return here.
		/// </summary>
		private void runInBackground(string key, Action link) {
			onConsole?.Invoke("linkInBackground(on queue) " + key);
			lock (linkLock) {
				if (linkClosed || key != linkBackgroundKey) {
					onConsole?.Invoke("linkInBackground(on queue) " + key + " removed! current=" + linkBackgroundKey);
					return;
				}
				inLinkThread = Thread.CurrentThread;
				inLinkSequence = linkSequence;
			}
			try {
				link?.Invoke();
			} finally {
				lock (linkLock) {
					// Cleared only if this thread still owns the mark, so a link that started
					// meanwhile on another thread is not unmarked.
					if (object.ReferenceEquals(inLinkThread, Thread.CurrentThread)) {
						inLinkThread = null;
					}
				}
			}
		}

		/// <summary>
		/// Connects the debug switch to this instance and starts it. Switch changes call
		/// establishDebugging(bool), and debuggingRequested lets the host logger's debug flag also
		/// turn debugging on.
		/// </summary>
		protected void establishDebugging() {
			onConsole?.Invoke("establishDebugging()");
			debugger().onException = onException;
			debugger().onConsole = isTesting ? toConsole : null;
			debugger().onChanged = establishDebugging;
			debugger().alsoOn = debuggingRequested;
			debugger().Start();
		}
		private void establishDebugging(bool on) {
			// The argument is replaced with the switch's own state, so the switch alone decides
			// isTesting, Settings.isTesting and console routing.
			on = debugger().isOn;
			isTesting = on;
			Settings.isTesting = on;
			debugger().onConsole = on ? toConsole : null;
			onConsole?.Invoke(string.Format("establishDebugging(on={0}) nD={1}", on, nd != null));
			if (nd != null) {
				nd.onConsole = on ? toConsole : null;
			}
			debuggingChanged(on);
		}
		/// <summary>
		/// Override point, called after every debug switch change with the new state.
		/// </summary>
		public virtual void debuggingChanged(bool on) {
		}
		
		/// <summary>
		/// The licence-manager assembly is licensed outright; any other assembly gets a LicenseKey
		/// fed with the configured key and bundle, and later changes arrive through licenseChanged.
		/// </summary>
		protected void establishLicense() {
			string s = Assembly.GetExecutingAssembly().GetName().Name;
			setLicenseManager(s == "SOLNOTEC.SDK.Wildcard.License");
			onConsole?.Invoke(string.Format("establishLicense(module=\"{0}\") isLicenseManager={1}", s, isLicenseManager));
			if (isLicenseManager) {
				isLicensed = true;
			} else {
				licenseRegister(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
				licenseRegister().setID(Settings.licenseKey);
				licenseRegister().setBundle(Settings.licenseBundle);
				isLicensed = licenseRegister().isLicensed;
				licenseRegister().onLicensed = licenseChanged;
			}
		}
		/// <summary>
		/// Runs the base end step, then reports expiry if the extension is still unlicensed.
		/// </summary>
		public override void onEnd(bool reset) {
			onConsole?.Invoke(string.Format("onEnd({0}) isLicensed={1}", reset, isLicensed));
			base.onEnd(reset);
			if (!isLicensed) {
				onLicenseExpired();
			}
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			onConsole?.Invoke(string.Format("ApplyConfigurationItems(action={0}, stepId={1})", action, stepId));
			// retryMode holds only for a ValidatePageContents call made before any
			// non-initialisation configuration step has run.
			retryMode = retryInitial && action == DataDrivenConfigurationController.ApplyConfigurationAction.ValidatePageContents;
			if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Initialize && stepId != "Initialization") {
				retryInitial = false;
			}

			// The Initialization step returns no errors and skips validation and licence handling.
			if (stepId == "Initialization") {
				return null;
			}
			base.ApplyConfigurationItems(action, stepId, values);

			// A licence key is applied only when validation found no errors; the key is re-read
			// only if its attribute changed, otherwise the stored _licenseKey is passed again.
			if (eDict.Count == 0 && !isLicenseManager) {
				bool l = Attributes.ContainsKey("LicenseKey");
				bool c = l && Attributes["LicenseKey"].Changed;
				if (c) {
					_licenseKey = nd.getString("LicenseKey");
				}
				licenseRegister().applyKey(l, c, _licenseKey);
			}
			
			onConsole?.Invoke("ApplyConfigurationItems(...) End");

			return handleApplyConfigurationItemsReturn();
		}
		public void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {
			onConsole?.Invoke("establishConfiguration");
			CPLLCIO.fillIn(nd.Args.Definition.Items);
			ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
			nd.ConfigurationController = ConfigurationController;
		}

		public static bool nativePools(DriverControllerCreationArgs args) {
			return false;
		}

		private bool retryMode;
		private bool retryInitial = true;
		/// <summary>
		/// In retryMode with a retry timer active, errors reading "initial failure attempting to
		/// communicate" are removed, so the page can validate while reconnection continues; all
		/// other errors stay.
		/// </summary>
		public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
			onConsole?.Invoke($"handleApplyConfigurationItemsReturn() retryMode={retryMode}");
			if(retryMode) {
				bool queueing;
				lock(linkLock) {
					queueing = linkPolling != null;
				}
				if (queueing) {
					// Keys are gathered first because removing entries from eDict while
					// enumerating it would throw.
					List<string> skip = new List<string>();
					foreach (KeyValuePair<string, string> kvp in eDict) {
						if (kvp.Value == "initial failure attempting to communicate") {
							skip.Add(kvp.Key);
						}
					}
					foreach (string key in skip) {
						eDict.Remove(key);
					}
					if (skip.Count > 0) {
						onConsole?.Invoke("handleApplyConfigurationItemsReturn() removed errors");
					}
				}
			}
			return base.handleApplyConfigurationItemsReturn();
		}
		/// <summary>
		/// These helpers hand eDict and nd to CPLLCIO so it can record the matching configuration
		/// error.
		/// </summary>
		protected void invalidIPAddress() {
			onConsole?.Invoke("invalidIPAddress()");
			CPLLCIO.invalidIPAddress(eDict, nd);
		}
		protected void invalidUsernamePassword() {
			onConsole?.Invoke("invalidUsernamePassword()");
			CPLLCIO.invalidUsernamePassword(eDict, nd);
		}
		protected void invalidToken() {
			onConsole?.Invoke("invalidToken()");
			CPLLCIO.invalidToken(eDict, nd);
		}
		protected void invalidURL() {
			onConsole?.Invoke("invalidURL()");
			CPLLCIO.invalidURL(eDict, nd);
		}

		private void logToDebugger(string v) {
			debugger().Log(v);
		}
		private void runInBackground(Tuple<string, Action> v) {
			runInBackground(v.Item1, v.Item2);
		}
		/// <summary>
		/// True only when the host's init logger exists and has debugging enabled.
		/// </summary>
		private bool debuggingRequested() {
			return Resources?.InitLogger?.DebugEnabled == true;
		}
		/// <summary>
		/// Acts only when the LicenseKey state differs from isLicensed, then raises the matching
		/// licensed or expired hook before licenseStateChanged.
		/// </summary>
		private void licenseChanged() {
			onConsole?.Invoke(string.Format("licenseChanged() {0} != {1}", licenseRegister().isLicensed, isLicensed));
			if (isLicensed == licenseRegister().isLicensed) { return; }
			isLicensed = licenseRegister().isLicensed;
			if (isLicensed) {
				onIsLicensed();
			} else {
				onLicenseExpired();
			}
			licenseStateChanged(isLicensed);
		}
	}
}
