/*
 * STAND-IN for Crestron Home's driver SDK (Crestron.DeviceDrivers.*), which no package registry here
 * serves. It holds only what the driver calls: the entry-point pair the host loads, the creation
 * args and resources, the entity base, and the data-driven configuration controller through which
 * the host hands a settings page's values to the driver.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel {
	/// <summary>
	/// The driver's entity; the host listens to DefinitionChanged to reload its definition.
	/// </summary>
	public abstract class DriverEntity {
		public event EventHandler DefinitionChanged;
		protected void RaiseDefinitionChangedEvent() {
			DefinitionChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data {
	/// <summary>
	/// A value the host passes for a configuration item.
	/// </summary>
	public struct DriverEntityValue {
		public DriverEntityValue(object value) { Value = value; }
		public object Value { get; }
		public override string ToString() { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
	}

	public class ConfigurationItem {
		public string Id, Label, Description;
		public object DefaultValue;
		public long? Min, Max;
		public bool Required, Hidden;
	}
	public class ConfigurationDefinition {
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
	}
	/// <summary>
	/// A settings page as the host shows it.
	/// </summary>
	public class ConfigurationArgs {
		public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel {
	/// <summary>
	/// What the host shows next to the page's items: item id -> message.
	/// </summary>
	public class ConfigurationItemErrors : Dictionary<string, string> {
	}

	public abstract class DataDrivenConfigurationController {
		public enum ApplyConfigurationAction { Initialize, ValidatePageContents, CancelPage }

		protected DataDrivenConfigurationController(ConfigurationArgs args) { Args = args; }
		public ConfigurationArgs Args { get; }
		/// <summary>
		/// The host hands a page step's values to the driver and shows the errors it returns.
		/// </summary>
		public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController {
		public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

		private readonly ApplyConfigurationItemValuesFunc _func;
		/// <summary>
		/// The last two arguments are not used by this stand-in.
		/// </summary>
		public DelegateDataDrivenConfigurationController(ConfigurationArgs args, ApplyConfigurationItemValuesFunc func, object unused1, object unused2) : base(args) {
			_func = func;
		}
		public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			return _func(action, stepId, values);
		}
	}
}

namespace Crestron.DeviceDrivers.SDK {
	public class DriverLogger {
		public bool DebugEnabled { get; set; }
	}
	/// <summary>
	/// What the host hands the entry point; debugEnabled is the host's debug setting for the driver.
	/// </summary>
	public class DriverControllerCreationArgs {
		public DriverControllerCreationArgs(bool debugEnabled) { DebugEnabled = debugEnabled; }
		public bool DebugEnabled { get; }
	}
	public class DriverImplementationResources {
		public DriverLogger InitLogger { get; private set; }
		public static DriverImplementationResources From(DriverControllerCreationArgs args) {
			return new DriverImplementationResources { InitLogger = new DriverLogger { DebugEnabled = args.DebugEnabled } };
		}
	}

	/// <summary>
	/// What the entry point returns: the driver's entity and its configuration controller.
	/// </summary>
	public class DriverController {
		public DriverController(DriverEntity entity, DataDrivenConfigurationController configurationController) {
			Entity = entity;
			ConfigurationController = configurationController;
		}
		public DriverEntity Entity { get; }
		public DataDrivenConfigurationController ConfigurationController { get; }
	}
	public abstract class DriverAssemblyEntryPoint {
		public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
	}
	/// <summary>
	/// Names the driver assembly's entry point for the host.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class DriverEntryPointAttribute : Attribute {
		public DriverEntryPointAttribute(Type type) { EntryPointType = type; }
		public Type EntryPointType { get; }
	}
}
