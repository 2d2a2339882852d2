/*
 * The class Crestron Home calls to create the driver.
 */
using Crestron.DeviceDrivers.SDK;

[assembly: DriverEntryPoint(typeof(SOLNOTEC.SDK.Wildcard.ModbusWrite.EntryPoint))]

namespace SOLNOTEC.SDK.Wildcard.ModbusWrite {
	public class EntryPoint : DriverAssemblyEntryPoint {
		public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args) {
			// Each call builds a new extension, with the resources drawn from the same creation
			// args.
			Extension extension = new Extension(args, DriverImplementationResources.From(args));
			// The controller pairs the extension, as its entity, with the extension's own
			// configuration controller, through which the settings page's values are applied.
			return new DriverController(extension, extension.ConfigurationController);
		}
	}
}
