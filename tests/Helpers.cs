/*
 * Plays Crestron Home's part for the tests. `Driver.create` finds the entry-point type named by
 * the assembly's `DriverEntryPointAttribute` and asks it for a controller. `Driver.apply` fills
 * one values map, runs an `Initialize` step and then a `Settings` validation on it, and returns
 * the validation's errors. `Driver.list` and `Driver.waitFor` read the panel and poll for slower
 * effects. `Probe` exposes a base extension's protected members to the tests and records the
 * callbacks it receives.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Wildcard.ModbusWrite;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

/// <summary>
/// Does Crestron Home's part: creates the driver through its entry point and applies settings pages.
/// </summary>
static class Driver {
	public static DriverController create() {
		// `GetCustomAttribute` yields null when the assembly has no such attribute, so this line
		// then throws `NullReferenceException` instead of failing an assert.
		Type entryPoint = typeof(EntryPoint).Assembly.GetCustomAttribute<DriverEntryPointAttribute>().EntryPointType;
		// Passing false creates the driver with the host's debug setting off.
		return ((DriverAssemblyEntryPoint)Activator.CreateInstance(entryPoint)).CreateDriverControllerInstance(new DriverControllerCreationArgs(false));
	}
	public static ConfigurationItemErrors apply(DriverController driver, string host, string port, params string[] rows) {
		Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?> {
			["Host"] = new DriverEntityValue(host),
			["Port"] = new DriverEntityValue(port),
		};
		// Each row becomes a numbered item: three rows fill `Components1`, `Components2` and
		// `Components3`, and an empty string still takes its number.
		for (int i = 0; i < rows.Length; i++) {
			values["Components" + (i + 1)] = new DriverEntityValue(rows[i]);
		}
		// The `Initialize` step must report no errors, or the test fails here. The same map is
		// then validated.
		Assert.Null(driver.ConfigurationController.ApplyConfigurationItemValues(ApplyConfigurationAction.Initialize, "Initialization", values));
		// A null result means the page was accepted. Otherwise the map is keyed by item id, such
		// as `Host`.
		return driver.ConfigurationController.ApplyConfigurationItemValues(ApplyConfigurationAction.ValidatePageContents, "Settings", values);
	}
	public static CPLLCSDKExtensionUIButtonList list(DriverController driver) {
		// This throws if the entity is not a `CPLLCSDKExtensionBase` or if its first panel entry
		// is not a button list.
		return ((CPLLCSDKExtensionBase)driver.Entity).Panel[0];
	}
	public static bool waitFor(Func<bool> condition, int seconds = 5) {
		// This polls every 50 ms, so the default 5 seconds allows at most 100 checks. The
		// condition is tested once more after the loop, so it still counts if it became true
		// during the last sleep.
		for (int i = 0; i < seconds * 20 && !condition(); i++) {
			Thread.Sleep(50);
		}
		return condition();
	}
}

/// <summary>
/// An extension author's subclass, made the way the driver's entry point makes an extension.
/// </summary>
class Probe : CPLLCSDKExtension {
	/// <summary>
	/// Chains to the private constructor so one args object serves both the base and its resources,
	/// with debug off.
	/// </summary>
	public Probe(string module) : this(new DriverControllerCreationArgs(false), module) {
	}
	private Probe(DriverControllerCreationArgs args, string module) : base(args, DriverImplementationResources.From(args), new SOLNOTECListButtonsDevice { Name = module }, new CPLLCSDKDeviceSettings(), module) {
	}

	/// <summary>
	/// Entries here are written over the base's errors, which lets a test inject item messages.
	/// </summary>
	public Dictionary<string, string> failures = new Dictionary<string, string>();
	/// <summary>
	/// Stays null until the base reports a debug change.
	/// </summary>
	public bool? debugging;
	public int expired;

	public void again(Action link) { linkAgain(link); }
	public void done() { linkDone(); }
	public void background(string key, Action link) { linkInBackground(key, link); }
	public string key { get { return linkedKey; } }
	public ConfigurationItemErrors apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
		return ApplyConfigurationItems(action, stepId, values);
	}

	/// <summary>
	/// Order matters: the base fills `eDict` first, then injected failures replace any entry with
	/// the same key, and only then is the result built.
	/// </summary>
	protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
		base.ApplyConfigurationItems(action, stepId, values);
		foreach (KeyValuePair<string, string> failure in failures) {
			eDict[failure.Key] = failure.Value;
		}
		return handleApplyConfigurationItemsReturn();
	}
	public override void debuggingChanged(bool on) { debugging = on; }
	public override void onLicenseExpired() { expired++; }
}
