namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Transactions;

using System;
using System.Collections.Generic;

/// <summary>
/// Parameters required to open a Linux Reference Carrier.
/// </summary>
/// <param name="Resources">The resources required to load the hardware environment.</param>
/// <param name="BitstreamFilePathLocator">
/// A function that returns the path to the bitstream for an LRC with a given device tree.
/// <br/>
/// This function is given an enumeration of all Device Tree properties that will be loaded.
/// <br/>
/// This function is optional if there is only one LRC supported.
/// </param>
/// <param name="ContextDeviceNames">
/// The names of devices that should be looked for in the IIO context once it is built.
/// </param>
/// <param name="ForceReloadOverlay">
/// Whether or not to force reload the external overlay associated with this hardware environment.
/// <br/>
/// This will ignore whether or not the overlay has already been loaded, and reload it regardless.
/// </param>
/// <param name="CustomSetup">An additional method to call after the LRC environment is configured.</param>
public record LRCParameters(LRCResources Resources,
                            Func<IEnumerable<DeviceTreeProperty>, string> BitstreamFilePathLocator,
                            IEnumerable<string>? ContextDeviceNames = default,
                            bool ForceReloadOverlay = false,
                            Action? CustomSetup = default)
    : ITransactionParameters;
