using System.Collections.Generic;
using DortaTor.Desktop.Kitana.Parameter.Items;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

/// <summary>
/// Implemented by a tiny device node that can switch its board's firmware; the System
/// Configuration tab then offers the files to choose from.
/// </summary>
public interface IFirmwareResourceProvider
{
    /// <summary>
    /// One item per firmware file: the raw value is the file's path, the display name what the user
    /// picks.
    /// </summary>
    IEnumerable<ParameterItem<string>> GetFirmwareFileLookup();
}
