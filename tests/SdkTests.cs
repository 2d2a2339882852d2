/*
 * Unit tests drive the extension base class through `Probe`. They cover the debug switch file,
 * licence refusal reported at the end of a pass, retry back-off, keyed background work, filtering
 * of first-validation errors, and the interlocked list. Each test uses its own module name, which
 * also names its switch file.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

public class SdkTests {
	[Fact]
	public void SwitchFileTurnsDebuggingOnAndOff() {
		using Probe probe = new Probe("SwitchProbe");
		// The switch file is named after the module, with `.debug` added, in the test's base
		// directory.
		string file = Path.Combine(AppContext.BaseDirectory, "SwitchProbe.debug");
		File.WriteAllText(file, string.Empty);
		try {
			Assert.True(Driver.waitFor(() => probe.debugging == true));
		} finally {
			// Deleting in `finally` keeps a failed assert from leaving debugging switched on. The
			// deletion is also the step expected to turn debugging off.
			File.Delete(file);
		}
		Assert.True(Driver.waitFor(() => probe.debugging == false));
	}

	[Fact]
	public void KeyIsRefusedAndTheEndOfAPassReportsTheExpiry() {
		using Probe probe = new Probe("LicenseProbe");
		probe.apply(ApplyConfigurationAction.ValidatePageContents, "Settings", new Dictionary<string, DriverEntityValue?> { ["LicenseKey"] = new DriverEntityValue("ABCD-1234") });
		Assert.False(probe.isLicensed);
		// The test expects ending a pass while unlicensed to call `onLicenseExpired` exactly once.
		probe.onEnd();
		Assert.Equal(1, probe.expired);
	}

	[Fact]
	public void LinkAgainRetriesUntilLinkDone() {
		using Probe probe = new Probe("LinkProbe");
		int runs = 0;
		Action link = null;
		// Runs 1 and 2 schedule a retry, and run 3 calls `done`. The 10 s wait leaves margin over
		// the 7 s of back-off in total.
		link = () => {
			if (++runs < 3) {
				probe.again(link);
			} else {
				probe.done();
			}
		};
		probe.again(link);
		// Back-offs of 1, 2 and 4 s.
		Assert.True(Driver.waitFor(() => runs == 3, 10));

		// `done` right after `again` should cancel the pending retry. Waiting 1.5 s, longer than
		// the first back-off, shows that `runs` stays at 3.
		probe.again(() => runs++);
		probe.done();
		Thread.Sleep(1500);
		Assert.Equal(3, runs);
	}

	[Fact]
	public void StaleBackgroundKeyIsDropped() {
		using Probe probe = new Probe("BackgroundProbe");
		ConcurrentQueue<string> ran = new ConcurrentQueue<string>();
		ManualResetEventSlim gate = new ManualResetEventSlim();
		// The gate blocks background work until it is set, so `A`, `B1` and `B2` queue up behind
		// it.
		probe.background("Gate", () => gate.Wait());
		probe.background("A", () => ran.Enqueue("A"));
		probe.background("B", () => ran.Enqueue("B1"));
		probe.background("B", () => ran.Enqueue("B2"));
		gate.Set();
		// Only `B1` and `B2` are expected: the newer key `B` drops the pending `A`, while both
		// entries with the same key run, in order.
		Assert.True(Driver.waitFor(() => ran.Count == 2));
		Assert.Equal(new[] { "B1", "B2" }, ran);
		Assert.Equal("B", probe.key);
	}

	[Fact]
	public void RetryFilterDropsOnlyInitialCommunicationErrorsOnTheFirstValidation() {
		using Probe probe = new Probe("FilterProbe");
		// Only the `Host` message reads as an initial communication failure. `again` puts a retry
		// in progress, which the filter needs in order to apply.
		probe.failures["Host"] = "initial failure attempting to communicate";
		probe.failures["Port"] = "bad port";
		probe.again(() => { });
		Dictionary<string, DriverEntityValue?> none = new Dictionary<string, DriverEntityValue?>();
		// The first validation drops the `Host` error and keeps `Port`. The next validation
		// returns both errors.
		Assert.Equal(new[] { "Port" }, probe.apply(ApplyConfigurationAction.ValidatePageContents, "Settings", none).Keys);
		Assert.Equal(2, probe.apply(ApplyConfigurationAction.ValidatePageContents, "Settings", none).Count);
	}

	[Fact]
	public void InterlockedListKeepsOneCurrentEntry() {
		using Probe probe = new Probe("InterlockProbe");
		List<string> trace = new List<string>();
		List<int> pressed = new List<int>();
		// A list named `Modes` with three entries under the item prefix `Mode`. The calls below
		// follow the setup order of attributes, properties, link, values, retrieval, actions,
		// events and initialization.
		CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(probe, new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode", 3);
		list.onConsole = trace.Add;
		list.onButtonPressed = pressed.Add;
		list.establishAttributes(probe.apply);
		list.establishProperties();
		list.Link();
		// `Mode2` is left unset, so the panel shows two buttons and index 1 is `Night`.
		probe.ConfigurationController.ApplyConfigurationItemValues(ApplyConfigurationAction.ValidatePageContents, "Settings", new Dictionary<string, DriverEntityValue?> { ["Mode1"] = new DriverEntityValue("Day"), ["Mode3"] = new DriverEntityValue("Night") });
		list.RetrieveAttributes();
		list.establishActions();
		list.establishEvents();
		list.handleInitialization();
		Assert.Contains(trace, line => line.EndsWith("CPLLCSDKDeviceListInterlock Modes Mode 3"));

		CPLLCSDKExtensionUIListInterlock ui = Assert.IsType<CPLLCSDKExtensionUIListInterlock>(Assert.Single(probe.Panel));
		ui.Press(1);
		Assert.Equal("Night", list.Current);
		// The pressed entry is reported by its number, 3, not by its panel index.
		Assert.Equal(new[] { 3 }, pressed);
		// Setting the mode in code changes `Current` and is logged, but does not report a press.
		list.setMode("Day");
		Assert.Equal("Day", list.Current);
		Assert.Contains(trace, line => line.EndsWith("setMode called with Day"));
		Assert.Equal(new[] { 3 }, pressed);
		// An unknown mode name clears `Current` to empty.
		list.setMode("Party");
		Assert.Equal(string.Empty, list.Current);
	}
}
