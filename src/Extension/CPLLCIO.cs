/*
 * Settings page helpers: whether the extension starts in testing mode, filling in the page's
 * items, and recording the standard configuration errors on the items they concern.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;
using System.Diagnostics;

namespace SOLNOTEC.SDK.Extension {
	public static class CPLLCIO {
		/// <summary>
		/// An extension runs under test while a debugger is attached.
		/// </summary>
		public static bool isTesting() {
			return Debugger.IsAttached;
		}
		/// <summary>
		/// Fills in what an item leaves blank: its label from its id, its description from its label.
		/// </summary>
		public static void fillIn(List<ConfigurationItem> items) {
			foreach (ConfigurationItem item in items) {
				if (string.IsNullOrEmpty(item.Label)) {
					item.Label = item.Id;
				}
				if (string.IsNullOrEmpty(item.Description)) {
					item.Description = item.Label;
				}
			}
		}
		public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKSettingsPage nd) {
			error(eDict, nd, "Host", "invalid IP address");
		}
		public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKSettingsPage nd) {
			error(eDict, nd, "Username", "invalid username or password");
		}
		public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKSettingsPage nd) {
			error(eDict, nd, "Token", "invalid token");
		}
		public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKSettingsPage nd) {
			error(eDict, nd, "URL", "invalid URL");
		}
		private static void error(Dictionary<string, string> eDict, CPLLCSDKSettingsPage nd, string id, string text) {
			nd.onConsole?.Invoke(string.Format("CPLLCIO {0}: {1}", id, text));
			eDict[id] = text;
		}
	}
}
