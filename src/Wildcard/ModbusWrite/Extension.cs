/*
 * Lets each configured button write one value to a Modbus TCP device. A press reads that row's
 * fields from the component list and queues them. The queue's worker parses data type, address and
 * value, connects to the configured host and port, performs one coil, single-register or
 * multi-register write, and disconnects. Configuration adds a Server ID attribute, checks host and
 * port on validation and, once there are no errors, rebuilds the button list's actions and events.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.SDK.Wildcard.ModbusWrite {
	public class Extension : CPLLCSDKExtension {
		public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
			: base(args, resources, hostDevice(), defaults(), "Extension") {
			try {
				onConsole?.Invoke(string.Format("{0}(...) constructing... isTesting={1}", "Extension", isTesting));

				// Modbus logging follows the debug switch at construction; debuggingChanged keeps
				// it in step afterwards.
				_protocol = new SOLNOTECModbus();
				_protocol.onConsole = isTesting ? toConsole : null;
				_protocol.onException = onException;

				// Presses only enqueue, so the network work runs on the queue's worker rather than
				// in the press handler.
				_writeQueue = new PCQueue<string[]>("Extension", ThreadPriority.Normal, 100);
				_writeQueue.onDequeued = onWriteDequeued;
				_writeQueue.onException = onException;

				// The component list drives the buttons. Its Parameters name the row columns that
				// onWriteDequeued reads by index: 0 name, 2 data type, 3 address, 4 value; the
				// description column is not used for writing.
				_componentList = new CPLLCSDKDeviceButtonList(this, (SOLNOTECListButtonsDevice)Device, "Components", 10);
				_componentList.onConsole = toConsole;
				_componentList.onException = onException;
				_componentList.Parameters = new string[] {
					"Parameter",
					"Description",
					"Data Type (boolean, uint16, int16, uint16 Array, int16 Array)",
					"Register Address (decimal)",
					"Value"
				};
				_componentList.Example = "1,Int16,1234,1";
				_componentList.addAttributes = () => addAttributes();
				_componentList.onButtonPressed = Write;
				_componentList.establishAttributes(ApplyConfigurationItems);
				_componentList.establishProperties();
				_componentList.Link();
			} catch (Exception e) {
				onException("Extension:Extension(args{ Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs } , resources{ Crestron.DeviceDrivers.SDK.DriverImplementationResources })", e);
			}
		}
		/// <summary>
		/// The write queue is disposed before the Modbus client it uses, then the list, then the
		/// base teardown.
		/// </summary>
		public override void Dispose() {
			onConsole?.Invoke("Dispose()");
			_writeQueue?.Dispose();
			_protocol?.Dispose();
			_componentList?.Dispose();
			base.Dispose();
		}


		#region Configuration & Logging

		/// <summary>
		/// _protocol is assigned only in the constructor body, after the base constructor, so the
		/// null check covers calls that arrive before then.
		/// </summary>
		public override void debuggingChanged(bool on) {
			onConsole?.Invoke(string.Format("{0}:debuggingChanged() isTesting={1}", "Extension", on));
			if (_protocol != null) { _protocol.onConsole = on ? toConsole : null; }
		}

		private static SOLNOTECListButtonsDevice hostDevice() {
			SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice();
			device.Name = "Extension";
			device.URL = "BadURL";
			return device;
		}

		/// <summary>
		/// Port 502 is the standard Modbus TCP port.
		/// </summary>
		private static CPLLCSDKDeviceSettings defaults() {
			CPLLCSDKDeviceSettings defaults = new CPLLCSDKDeviceSettings();
			defaults.isExtension = true;

			defaults.licenseKey = "SOLNOTEC-SDK-Wildcard";
			defaults.licenseBundle = "Wildcard";

			defaults.isDevice = false;
			defaults.useSaveState = false;

			defaults.isTcp = true;
			defaults.defHost = "172.16.1.1";
			defaults.defPort = 502;

			defaults.coverType = "Modbus";
			defaults.uiTitle = "Write Modbus";
			defaults.iconClose = "Unit";
			defaults.promptScreen = true;
			defaults.promptClick = false;
			defaults.promptFields = false;
			defaults.promptPin = true;
			defaults.promptAuto = false;
			defaults.promptFeedback = false;
			defaults.promptTileOnly = false;
			defaults.promptPolling = false;
			defaults.promptIcons = true;

			defaults.defClick = false;
			defaults.defFeedback = false;
			defaults.defHome = false;
			defaults.defRoom = true;
			defaults.defTileOnly = false;

			return defaults;
		}
		private void addAttributes() {
			onConsole?.Invoke("Extension:addAttributes()");

			// Server ID defaults to 1 and is limited to 0–255, the range of the one-byte Modbus
			// unit identifier.
			nd.addNumber("Server ID", "Server ID (decimal)", "Default Server ID (decimal)", 1, 0, byte.MaxValue, true, false);
		}

		#endregion

		/// <summary>
		/// line is the pressed button's row; if TryEnqueue refuses the values, the write is dropped
		/// with a log line.
		/// </summary>
		private void Write(int line) {
			onConsole?.Invoke(string.Format("{0}:Write({1})", "Extension", line));
			string[] values = _componentList.getValues(line);
			if (!_writeQueue.TryEnqueue(values)) {
				onConsole?.Invoke(string.Format("{0}:Write({1}) failed to enqueue!", "Extension", line));
			}
		}

		private void onWriteDequeued(string[] values) {
			onConsole?.Invoke("Extension:onWriteDequeued(" + string.Join("&", values) + ")");
			// Missing columns become empty strings, which then fail the address or type checks
			// instead of throwing.
			string param = values.Length > 0 ? values[0].Trim() : string.Empty;  // Parameter or Command
			string dataType = values.Length > 2 ? values[2].Trim().ToLowerInvariant() : string.Empty;
			string addressStr = values.Length > 3 ? values[3].Trim() : string.Empty;
			string valueStr = values.Length > 4 ? values[4].Trim() : string.Empty;

			// Clamped into a byte: a stored 300 becomes 255 and -5 becomes 0.
			byte serverID = (byte)Math.Max(0L, Math.Min(byte.MaxValue, nd.getLong("Server ID")));

			int address;
			// The address must parse as a decimal integer in 0–65535; anything else drops the
			// write.
			if (!int.TryParse(addressStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out address) || address < 0 || address > ushort.MaxValue) {
				onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" invalid register address=\"" + addressStr + "\"!");
				return;
			}

			// "boolean" or "bool" writes a coil and the 16-bit types, plain or array, write
			// registers; any other type string is rejected before a connection is made.
			bool isCoil = dataType == "boolean" || dataType == "bool";
			bool coilValue = false;
			ushort[] uintValues = null;
			if (isCoil) {
				if (!boolFrom(valueStr, out coilValue)) {
					onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" invalid boolean value \"" + valueStr + "\"!");
					return;
				}
			} else if (dataType == "uint16" || dataType == "int16" || dataType == "uint16 array" || dataType == "int16 array") {
				uintValues = arrayFrom(valueStr);
				if (uintValues == null) {
					onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" invalid 16-bit array values \"" + valueStr + "\"!");
					return;
				}
			} else {
				onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" invalid data type \"" + dataType + "\"!");
				return;
			}

			// A new connection is opened for each write and closed after it.
			string host = (nd.getString("Host") ?? string.Empty).Trim();
			int port = (int)nd.getLong("Port");
			if (!_protocol.Connect(host, port)) {
				onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" failed: " + _protocol.lastError + " while connecting!");
				return;
			}

			bool success;
			if (isCoil) {
				success = _protocol.WriteCoil(serverID, address, coilValue);
			} else if (uintValues.Length == 1) {
				success = _protocol.WriteSingle(serverID, address, uintValues[0]);
			} else {
				success = _protocol.WriteMultiple(serverID, address, uintValues);
			}

			// The error text is read before Disconnect, so the logged message is the write's own
			// result.
			string err = _protocol.lastError;
			_protocol.Disconnect();

			if (success) {
				onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" completed successfully!");
			} else {
				onConsole?.Invoke("Extension:onWriteDequeued() parameter \"" + param + "\" failed: " + err);
			}
		}
		/// <summary>
		/// Accepts 1/on/true and 0/off/false in any letter case; anything else returns false with
		/// value false.
		/// </summary>
		private static bool boolFrom(string s, out bool value) {
			string inp = s.ToLowerInvariant();
			if (inp == "1" || inp == "on" || inp == "true") {
				value = true;
				return true;
			}
			if (inp == "0" || inp == "off" || inp == "false") {
				value = false;
				return true;
			}
			value = false;
			return false;
		}
		private static ushort[] arrayFrom(string s) {
			// Splits on commas. An empty input yields one empty part that fails parsing, so null
			// is returned, and more than 123 parts, the largest Modbus write-multiple count, also
			// return null.
			string[] parts = s.Split(new char[] { ',' });
			// Values are parsed via int and narrowed so both signed and unsigned
			// 16-bit values are carried as raw 16-bit wire values.
			if (parts.Length < 1 || parts.Length > 123) {
				return null;
			}
			ushort[] arr = new ushort[parts.Length];
			for (int i = 0; i < parts.Length; i++) {
				int parsed;
				// Each part must lie between -32768 and 65535; negatives wrap through the cast,
				// e.g. -1 becomes 65535 and -32768 becomes 32768.
				if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
					|| parsed < short.MinValue || parsed > ushort.MaxValue) {
					return null;
				}
				arr[i] = (ushort)parsed;
			}
			return arr;
		}

		#region Internet Things

		/// <summary>
		/// configs is true on page validation, or when cancelling the Testing step; only then are
		/// host and port checked.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			try {
				onConsole?.Invoke(string.Format("Extension:ApplyConfigurationItems(action=\"{1}\", stepId=\"{2}\")", "Extension", action, stepId));

				if (stepId == "Initialization") {
					return null;
				}
				base.ApplyConfigurationItems(action, stepId, values);

				bool configs = action == DataDrivenConfigurationController.ApplyConfigurationAction.ValidatePageContents ||
					action == DataDrivenConfigurationController.ApplyConfigurationAction.CancelPage && stepId == "Testing";

				// A missing host or a port outside 1–65535 adds the invalid IP address error.
				if (eDict.Count == 0 && configs && !isGood()) {
					invalidIPAddress();
				}

				// With no errors, the button list is reloaded from its attributes, its actions,
				// events and initial state are rebuilt, and then the host is told the definition
				// changed.
				if (eDict.Count == 0) {
					_componentList.RetrieveAttributes();
					_componentList.establishActions();
					_componentList.establishEvents();
					_componentList.handleInitialization();
					RaiseDefinitionChangedEvent();

					onEnd();
					onConsole?.Invoke("Extension:ApplyConfigurationItems(...) Success Connected!");
				}
			} catch (Exception e) {
				// Exceptions are reported, and the current error set is still returned below.
				onException("Extension:ApplyConfigurationItems(action[], stepId[], values[])", e);
			}

			return handleApplyConfigurationItemsReturn();
		}
		/// <summary>
		/// Valid when the host is non-empty after trimming and the port is in 1–65535.
		/// </summary>
		private bool isGood() {
			onConsole?.Invoke("Extension:isGood()");
			string host = (nd.getString("Host") ?? string.Empty).Trim();
			long port = nd.getLong("Port");
			return !string.IsNullOrEmpty(host) && port >= 1 && port <= 65535;
		}
		#endregion

		/// <summary>
		/// UI refresh calls are passed on to the component list.
		/// </summary>
		public override void onInitialize() {
			onConsole?.Invoke("Extension:onInitialize()");
			_componentList.updateUIInitialize();
		}
		public override void onUpdate() {
			onConsole?.Invoke("Extension:onUpdate()");
			_componentList.updateUI();
		}

		private CPLLCSDKDeviceButtonList _componentList;
		private SOLNOTECModbus _protocol;
		private PCQueue<string[]> _writeQueue;
	}
}
