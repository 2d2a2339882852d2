using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Wildcard.ModbusWrite;
using SOLNOTEC.Support;
using System;
using System.Linq;
using System.Threading;
using Xunit;

public class ModbusWriteTests {
	[Fact]
	public void EntryPointCreatesTheExtensionWithItsSettingsPage() {
		DriverController driver = Driver.create();
		Assert.IsType<Extension>(driver.Entity);
		// Maps item ids to their defaults. The defaults are boxed objects, so numbers compare as
		// `long`, as with `502L`.
		var items = driver.ConfigurationController.Args.Definition.Items.ToDictionary(i => i.Id, i => i.DefaultValue);
		Assert.Equal("172.16.1.1", items["Host"]);
		Assert.Equal(502L, items["Port"]);
		Assert.Equal(1L, items["Server ID"]);
		Assert.True(items.ContainsKey("LicenseKey"));
		// Expects exactly the rows `Components1` to `Components10`, in that order.
		Assert.Equal(Enumerable.Range(1, 10).Select(i => "Components" + i), items.Keys.Where(k => k.StartsWith("Components")));
	}

	[Fact]
	public void GoodPageNamesTheButtonsAndChangesTheDefinition() {
		DriverController driver = Driver.create();
		bool changed = false;
		driver.Entity.DefinitionChanged += (s, e) => changed = true;
		// A row reads name, optional label, type, address and value(s). The test expects the empty
		// second row to yield no button, which leaves `Lamp` and `Scene`.
		Assert.Null(Driver.apply(driver, "127.0.0.1", "502", "Lamp,Hall light,boolean,5,on", "", "Scene,,uint16 Array,20,1,2,3"));
		Assert.True(changed);
		Assert.Equal(new[] { "Lamp", "Scene" }, Driver.list(driver).Buttons);
	}

	[Theory]
	[InlineData(" ", "502")]
	[InlineData("127.0.0.1", "0")]
	[InlineData("127.0.0.1", "65536")]
	public void EmptyHostOrPortOutOfRangeIsAnInvalidIPAddress(string host, string port) {
		// A blank host, port 0 and port 65536 (above 65535) are all expected under the `Host`
		// item.
		Assert.Equal("invalid IP address", Driver.apply(Driver.create(), host, port)["Host"]);
	}

	[Fact]
	public void PressesWriteCoilRegisterAndRegisters() {
		using ModbusDevice device = new ModbusDevice(0);
		DriverController driver = Driver.create();
		// The empty row gives no button, so the four presses below cover the four writing rows.
		Driver.apply(driver, "127.0.0.1", device.Port.ToString(), "Lamp,,boolean,5,on", "", "Level,,int16 Array,10,-1", "Scene,,uint16 Array,20,1,2,3", "Single,,uint16,30,7");
		for (int i = 0; i < 4; i++) {
			Driver.list(driver).Press(i);
		}
		((IDisposable)driver.Entity).Dispose();
		Assert.True(device.Coils[5]);
		Assert.Equal(65535, device.Registers[10]);
		Assert.Equal(new ushort[] { 1, 2, 3 }, device.Registers.Skip(20).Take(3));
		Assert.Equal(7, device.Registers[30]);
	}

	[Fact]
	public void RejectedRowsWriteNothing() {
		using ModbusDevice device = new ModbusDevice(0);
		DriverController driver = Driver.create();
		// Each row has one bad field: address 70000 is above 65535, `float` is an unaccepted type,
		// `maybe` is not a boolean, `x` is not a number, and 65536 does not fit a uint16.
		Driver.apply(driver, "127.0.0.1", device.Port.ToString(), "Address,,boolean,70000,on", "Type,,float,5,1", "Boolean,,boolean,5,maybe", "Array,,int16 Array,10,1,x", "Range,,uint16 Array,10,65536");
		for (int i = 0; i < 5; i++) {
			Driver.list(driver).Press(i);
		}
		((IDisposable)driver.Entity).Dispose();
		// All-zero tables show that none of the rejected rows reached the device.
		Assert.DoesNotContain(true, device.Coils);
		Assert.All(device.Registers, r => Assert.Equal(0, r));
	}

	[Fact]
	public void DeviceErrorsReachLastError() {
		SOLNOTECModbus modbus = new SOLNOTECModbus();
		int port;
		using (ModbusDevice device = new ModbusDevice(0)) {
			port = device.Port;
			Assert.True(modbus.Connect("127.0.0.1", port));
			Assert.False(modbus.WriteSingle(1, 5000, 1));
			Assert.Equal("Modbus exception code 2", modbus.lastError);
		}
		// The `using` block has stopped the listener, so connecting to the same port is expected
		// to fail and leave an error message.
		Assert.False(modbus.Connect("127.0.0.1", port));
		Assert.NotNull(modbus.lastError);
	}

	[Fact]
	public void AfterDisposeAPressWritesNothing() {
		using ModbusDevice device = new ModbusDevice(0);
		DriverController driver = Driver.create();
		Driver.apply(driver, "127.0.0.1", device.Port.ToString(), "Lamp,,boolean,5,on");
		var list = Driver.list(driver);
		((IDisposable)driver.Entity).Dispose();
		list.Press(0);
		// Gives any background write half a second to arrive before the coil is checked.
		Thread.Sleep(500);
		Assert.False(device.Coils[5]);
	}
}
