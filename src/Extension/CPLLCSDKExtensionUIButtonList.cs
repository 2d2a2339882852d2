/*
 * A list of buttons on an extension's UI page, as the Crestron Home app shows it. The host presses
 * entry N through Press(N), which reaches the owning list through onPressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension {
	public class CPLLCSDKExtensionUIButtonList {
		private readonly List<CPLLCSDKExtensionUIButtonList> _panel;
		private readonly int _maximum;

		/// <summary>
		/// maximum caps the entries shown.
		/// </summary>
		public CPLLCSDKExtensionUIButtonList(List<CPLLCSDKExtensionUIButtonList> panel, string coverType, int maximum, string item, int number) {
			_panel = panel;
			_maximum = maximum;
		}

		public List<string> Buttons { get; private set; } = new List<string>();
		public Action<int> onPressed;

		public virtual void setButtons(IEnumerable<string> names) {
			Buttons = names.Take(_maximum).ToList();
		}
		public virtual void Press(int index) {
			if (index >= 0 && index < Buttons.Count) {
				onPressed?.Invoke(index);
			}
		}
		public void show() {
			if (_panel != null && !_panel.Contains(this)) {
				_panel.Add(this);
			}
		}
		public void hide() {
			_panel?.Remove(this);
		}
	}

	/// <summary>
	/// An interlocked list: at most one entry is current, the one last pressed or set as the mode.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {
		public CPLLCSDKExtensionUIListInterlock(List<CPLLCSDKExtensionUIButtonList> panel, string coverType, int maximum, string item, int number) : base(panel, coverType, maximum, item, number) {
		}

		public string Current { get; private set; }

		public override void setButtons(IEnumerable<string> names) {
			base.setButtons(names);
			setMode(Current);
		}
		public override void Press(int index) {
			if (index >= 0 && index < Buttons.Count) {
				Current = Buttons[index];
			}
			base.Press(index);
		}
		/// <summary>
		/// A mode that names no entry leaves none current.
		/// </summary>
		public void setMode(string mode) {
			Current = Buttons.Contains(mode) ? mode : null;
		}
	}
}
