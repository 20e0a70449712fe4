using System.Collections.Generic;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

/// <summary>
/// Implemented by a device node whose platform attributes must not be edited. Channel ids are given
/// without the channel name; the node prefixes them.
/// </summary>
public interface IReadOnlyAttributesProvider
{
    IEnumerable<string> ReadOnlyDeviceAttributeIds { get; }
    IEnumerable<string> ReadOnlyChannelAttributeIds { get; }
}
