/*
 * An extension's fixed settings, filled by its defaults(). isTcp adds the Host and Port items
 * (defHost, defPort) to the settings page, licenseKey and licenseBundle identify it to LicenseKey
 * and hasUi keeps its UI page; coverType, the titles and the prompt and def fields are plain values
 * for the host's UI.
 */
namespace SOLNOTEC.SDK.Host {
	public class CPLLCSDKDeviceSettings {
		public bool isExtension, isDevice, useSaveState, isTesting;
		public bool hasUi = true;
		public string licenseKey, licenseBundle;
		public bool isTcp;
		public string defHost;
		public int defPort;
		public string coverType, uiTitle, iconClose;
		public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
		public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
	}
}
