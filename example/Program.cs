/*
 * Plays Crestron Home's part for the driver: finds the entry point through the assembly attribute,
 * creates the driver with debugging on, prints its settings page, applies the page given on the
 * command line, prints the errors or the buttons, presses the buttons named through the UI list,
 * waits for the writes and exits.
 * Usage: HOST PORT SERVER_ID [ROW ...] [--press NAME ...]
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

int press = Array.IndexOf(args, "--press");
string[] page = press < 0 ? args : args.Take(press).ToArray();
if (page.Length < 3) {
	Console.WriteLine("usage: HOST PORT SERVER_ID [ROW ...] [--press NAME ...]");
	return 1;
}

Assembly driver = Assembly.Load("SOLNOTEC.SDK.Wildcard.ModbusWrite");
Type entryPoint = driver.GetCustomAttribute<DriverEntryPointAttribute>().EntryPointType;
DriverController controller = ((DriverAssemblyEntryPoint)Activator.CreateInstance(entryPoint)).CreateDriverControllerInstance(new DriverControllerCreationArgs(true));
DataDrivenConfigurationController configuration = controller.ConfigurationController;

Console.WriteLine("Settings page:");
foreach (ConfigurationItem item in configuration.Args.Definition.Items) {
	Console.WriteLine("  {0} = \"{1}\"", item.Id, item.DefaultValue);
}

Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?> {
	["Host"] = new DriverEntityValue(page[0]),
	["Port"] = new DriverEntityValue(page[1]),
	["Server ID"] = new DriverEntityValue(page[2]),
};
for (int i = 3; i < page.Length; i++) {
	values["Components" + (i - 2)] = new DriverEntityValue(page[i]);
}
configuration.ApplyConfigurationItemValues(ApplyConfigurationAction.Initialize, "Initialization", values);
ConfigurationItemErrors errors = configuration.ApplyConfigurationItemValues(ApplyConfigurationAction.ValidatePageContents, "Settings", values);
if (errors != null) {
	foreach (KeyValuePair<string, string> error in errors) {
		Console.WriteLine("Error on {0}: {1}", error.Key, error.Value);
	}
} else {
	CPLLCSDKExtensionUIButtonList list = ((CPLLCSDKExtensionBase)controller.Entity).Panel[0];
	Console.WriteLine("Buttons: " + string.Join(", ", list.Buttons));
	foreach (string name in press < 0 ? new string[0] : args.Skip(press + 1)) {
		Console.WriteLine("Pressing " + name);
		list.Press(list.Buttons.IndexOf(name));
	}
}
// Disposing the driver waits for its queued writes.
((IDisposable)controller.Entity).Dispose();
return errors == null ? 0 : 1;
