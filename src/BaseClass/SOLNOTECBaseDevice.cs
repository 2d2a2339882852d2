/*
 * The device an extension stands for: its name and address.
 */
namespace SOLNOTEC.BaseClass {
	public class SOLNOTECBaseDevice {
		public string Name;
		public string URL;
	}
	/// <summary>
	/// A device whose controls are a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice {
	}
}
