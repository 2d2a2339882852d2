/*
 * What a device list needs from the extension that owns it.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Host;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension {
	public interface ICPLLCOwner {
		CPLLCSDKSettingsPage nd { get; }
		CPLLCSDKDeviceSettings Settings { get; }
		/// <summary>
		/// The page the list's UI list is shown on.
		/// </summary>
		List<CPLLCSDKExtensionUIButtonList> Panel { get; }
		void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
	}
}
