/*
 * The base of every SOLNOTEC extension: the entity Crestron Home sees, with the extension's
 * settings page (nd), its UI page (Panel), the errors of the current configuration pass (eDict),
 * the licence state and the console. Subclasses hook in through the virtual on... members.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Host;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension {
	/// <summary>
	/// One item's state in a configuration pass.
	/// </summary>
	public class CPLLCSDKAttribute {
		public bool Changed;
	}

	public class CPLLCSDKExtensionBase : DriverEntity, IDisposable {
		public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string version) {
			Resources = resources;
		}

		public DriverEntity Entity;
		public CPLLCSDKExtensionBase Base;
		public SOLNOTECBaseDevice Device;
		public DriverImplementationResources Resources;
		public DataDrivenConfigurationController ConfigurationController;
		public Action<string> onConsole;
		public bool isTesting;
		public bool isLicensed;
		protected string _module;
		protected string _licenseKey;
		/// <summary>
		/// Errors of the current configuration pass: item id -> message.
		/// </summary>
		public readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
		public readonly Dictionary<string, CPLLCSDKAttribute> Attributes = new Dictionary<string, CPLLCSDKAttribute>();
		public CPLLCSDKSettingsPage nd { get; } = new CPLLCSDKSettingsPage();
		/// <summary>
		/// The UI lists shown on the extension's page; null once removePropertiesUI() took the page away.
		/// </summary>
		public List<CPLLCSDKExtensionUIButtonList> Panel { get; private set; } = new List<CPLLCSDKExtensionUIButtonList>();

		private CPLLCSDKDeviceSettings _settings;
		/// <summary>
		/// Setting it puts the standard items on the settings page: Host and Port for a TCP device,
		/// then LicenseKey.
		/// </summary>
		public CPLLCSDKDeviceSettings Settings {
			get { return _settings; }
			set {
				_settings = value;
				if (value.isTcp) {
					nd.addText("Host", "Host", "Host name or IP address of the device", value.defHost);
					nd.addNumber("Port", "Port", "TCP port of the device", value.defPort, 1, 65535, true, false);
				}
				nd.addText("LicenseKey", "License Key", "SOLNOTEC license key", string.Empty);
			}
		}

		public void toConsole(string line) {
			Console.WriteLine(line);
		}
		public void onException(string where, Exception e) {
			toConsole(string.Format("{0} exception: {1}", where, e));
		}
		public void removePropertiesUI() {
			onConsole?.Invoke("removePropertiesUI()");
			Panel = null;
		}

		/// <summary>
		/// Clears the errors, stores the page's values and marks which of them changed.
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			eDict.Clear();
			foreach (CPLLCSDKAttribute attribute in Attributes.Values) {
				attribute.Changed = false;
			}
			foreach (KeyValuePair<string, DriverEntityValue?> kvp in values) {
				Attributes[kvp.Key] = new CPLLCSDKAttribute { Changed = nd.setValue(kvp.Key, kvp.Value?.ToString()) };
			}
			return handleApplyConfigurationItemsReturn();
		}
		/// <summary>
		/// The errors for the host, or null when there are none.
		/// </summary>
		public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
			if (eDict.Count == 0) {
				return null;
			}
			ConfigurationItemErrors errors = new ConfigurationItemErrors();
			foreach (KeyValuePair<string, string> kvp in eDict) {
				errors[kvp.Key] = kvp.Value;
			}
			return errors;
		}

		/// <summary>
		/// The end of a configuration pass refreshes the UI: in full on reset, else as an update.
		/// </summary>
		public virtual void onEnd(bool reset) {
			if (reset) {
				onInitialize();
			} else {
				onUpdate();
			}
		}
		public void onEnd() {
			onEnd(true);
		}
		public virtual void onInitialize() {
		}
		public virtual void onUpdate() {
		}
		public virtual void onIsLicensed() {
			onConsole?.Invoke("onIsLicensed()");
		}
		public virtual void onLicenseExpired() {
			toConsole(string.Format("{0}: not licensed, the license key is missing, refused or expired", _module));
		}
		public virtual void licenseStateChanged(bool licensed) {
			onConsole?.Invoke(string.Format("licenseStateChanged({0})", licensed));
		}

		public virtual void Dispose() {
			removePropertiesUI();
		}
	}
}
