/*
 * A device list of buttons: the settings page gets one text row per line (item + number), each
 * non-empty row becomes a button on the owner's UI page named by its first column, and a press on
 * that button calls onButtonPressed with the row's line number.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Device {
	public class CPLLCSDKDeviceButtonList : IDisposable {
		private readonly ICPLLCOwner _owner;
		private readonly SOLNOTECListButtonsDevice _device;
		private readonly string _item;
		private readonly int _number;
		private string[] _rows;
		private List<int> _lines = new List<int>();
		private List<string> _names = new List<string>();
		protected CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) {
			_owner = owner;
			_device = device;
			_item = item;
			_number = number;
			_rows = new string[number];
		}

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		/// <summary>
		/// The names of a row's columns.
		/// </summary>
		public string[] Parameters = new string[] { "Name" };
		public string Example;
		public Action addAttributes;
		public Action<int> onButtonPressed;

		/// <summary>
		/// Puts the rows, then the owner's own items, on the settings page, and establishes the
		/// owner's configuration controller with func.
		/// </summary>
		public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {
			onConsole?.Invoke(string.Format("{0}.establishAttributes()", _item));
			for (int line = 1; line <= _number; line++) {
				_owner.nd.addText(_item + line, _item + " " + line, string.Join(", ", Parameters) + " (e.g. " + Example + ")", string.Empty);
			}
			addAttributes?.Invoke();
			_owner.establishConfiguration(func);
		}
		/// <summary>
		/// Creates the UI list.
		/// </summary>
		public void establishProperties() {
			_list = newList(_item, _number);
		}
		/// <summary>
		/// Links the UI list's presses to this list and shows it on the owner's page.
		/// </summary>
		public void Link() {
			onConsole?.Invoke(string.Format("{0}.Link()", _item));
			_list.onPressed = pressed;
			_list.show();
		}
		public void RetrieveAttributes() {
			string[] rows = new string[_number];
			for (int line = 1; line <= _number; line++) {
				rows[line - 1] = (_owner.nd.getString(_item + line) ?? string.Empty).Trim();
			}
			_rows = rows;
		}
		/// <summary>
		/// The lines whose row is not empty get a button each, in order.
		/// </summary>
		public void establishActions() {
			_lines = Enumerable.Range(1, _number).Where(line => _rows[line - 1].Length > 0).ToList();
		}
		public void establishEvents() {
			_names = _lines.Select(line => getValues(line)[0].Trim()).ToList();
			onConsole?.Invoke(string.Format("{0}.establishEvents() {1}", _item, string.Join("|", _names)));
		}
		public void handleInitialization() {
			updateUI();
		}
		public void updateUIInitialize() {
			_list.show();
			updateUI();
		}
		public void updateUI() {
			_list.setButtons(_names);
		}
		/// <summary>
		/// The row of line split on commas into at most Parameters.Length fields, so the last field
		/// keeps its commas.
		/// </summary>
		public string[] getValues(int line) {
			return _rows[line - 1].Split(new char[] { ',' }, Parameters.Length);
		}
		private void pressed(int index) {
			List<int> lines = _lines;
			try {
				onConsole?.Invoke(string.Format("{0}.pressed({1})", _item, index));
				if (index < lines.Count) {
					onButtonPressed?.Invoke(lines[index]);
				}
			} catch (Exception e) {
				onException?.Invoke(string.Format("{0}.pressed({1})", _item, index), e);
			}
		}
		public void Dispose() {
			onButtonPressed = null;
			_list?.hide();
		}

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) {
			return new CPLLCSDKExtensionUIButtonList(getPanel(), getConfig().coverType, 100, item, number);
		}
		protected SOLNOTECListButtonsDevice getDevice() {
			return _device;
		}
		protected List<CPLLCSDKExtensionUIButtonList> getPanel() {
			return _owner.Panel;
		}
		protected CPLLCSDKDeviceSettings getConfig() {
			return _owner.Settings;
		}
	}
}
