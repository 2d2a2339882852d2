/*
 * The debug switch: on while testing, while a switch file <module>.debug stands beside the
 * assembly, or while alsoOn() says so. Start() evaluates at once and then every few seconds, and a
 * change calls onChanged. Log lines reach the console only while the switch is on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support {
	/// <summary>
	/// Writes a module's lines to onConsole, marked with the module's name.
	/// </summary>
	public class SOLNOTECLogger {
		private readonly string _module;
		public Action<string> onConsole;

		public SOLNOTECLogger(string module) {
			_module = module;
		}
		public void Log(string line) {
			onConsole?.Invoke(_module + ": " + line);
		}
	}

	public class SOLNOTECDebugSwitch : IDisposable {
		private readonly string _file;
		private readonly bool _testing;
		private volatile bool _on;
		private Timer _timer;

		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool testing) {
			_file = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, module + ".debug");
			_testing = testing;
			_on = testing;
			Logger = new SOLNOTECLogger(module);
		}

		public SOLNOTECLogger Logger { get; }
		public bool isOn { get { return _on; } }
		public Action<string, Exception> onException;
		public Action<bool> onChanged;
		public Func<bool> alsoOn;
		public Action<string> onConsole {
			get { return Logger.onConsole; }
			set { Logger.onConsole = value; }
		}

		public void Log(string line) {
			if (_on) {
				Logger.Log(line);
			}
		}
		public void Start() {
			evaluate(null);
			_timer = new Timer(evaluate, null, 2000, 2000);
		}
		private void evaluate(object state) {
			try {
				lock (Logger) {
					bool on = _testing || File.Exists(_file) || alsoOn?.Invoke() == true;
					if (on == _on) {
						return;
					}
					_on = on;
				}
				onChanged?.Invoke(_on);
			} catch (Exception e) {
				onException?.Invoke("SOLNOTECDebugSwitch", e);
			}
		}
		public void Dispose() {
			_timer?.Dispose();
		}
	}
}
