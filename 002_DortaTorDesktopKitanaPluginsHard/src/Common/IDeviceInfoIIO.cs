using System.Collections.Generic;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;

/// <summary>
/// Names the IIO device a node works on, for the data provider and register controller below it.
/// </summary>
public interface IDeviceInfoIIO
{
    string IIODeviceName { get; }

    /// <summary>
    /// The device's attribute parameters keyed by their unique id.
    /// </summary>
    IReadOnlyDictionary<string, AttributeParameter>? Attributes { get; }
}
