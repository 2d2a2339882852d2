/*
 * An extension's settings page: the items the installer sees, and the values last applied to them.
 * An item never set reads its default.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Extension {
	public class CPLLCSDKSettingsPage {
		public ConfigurationArgs Args { get; } = new ConfigurationArgs();
		public DataDrivenConfigurationController ConfigurationController;
		public Action<string> onConsole;
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

		public void addNumber(string id, string label, string description, long value, long min, long max, bool required, bool hidden) {
			add(new ConfigurationItem { Id = id, Label = label, Description = description, DefaultValue = value, Min = min, Max = max, Required = required, Hidden = hidden });
		}
		public void addText(string id, string label, string description, string value) {
			add(new ConfigurationItem { Id = id, Label = label, Description = description, DefaultValue = value });
		}
		private void add(ConfigurationItem item) {
			onConsole?.Invoke(string.Format("CPLLCSDKSettingsPage.add({0})", item.Id));
			Args.Definition.Items.Add(item);
		}

		/// <summary>
		/// Stores an item's value; true when it differs from the value read before.
		/// </summary>
		public bool setValue(string id, string value) {
			lock (_values) {
				bool changed = getString(id) != value;
				_values[id] = value;
				return changed;
			}
		}
		public string getString(string id) {
			lock (_values) {
				string value;
				if (_values.TryGetValue(id, out value)) {
					return value;
				}
			}
			ConfigurationItem item = Args.Definition.Items.Find(i => i.Id == id);
			return item == null ? null : Convert.ToString(item.DefaultValue, CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// 0 when the value is not a whole number.
		/// </summary>
		public long getLong(string id) {
			long value;
			return long.TryParse(getString(id), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
		}
	}
}
