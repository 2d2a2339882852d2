/*
 * STAND-IN for the SOLNOTEC licence service that LicenseKey asks. It always refuses: no key exists
 * here, none is made, and nothing can set it to accept.
 */
namespace SOLNOTEC.License {
	public static class LicenseService {
		/// <summary>
		/// Answers whether key licenses product id in bundle: never.
		/// </summary>
		public static bool check(string id, string bundle, string key) {
			return false;
		}
	}
}
