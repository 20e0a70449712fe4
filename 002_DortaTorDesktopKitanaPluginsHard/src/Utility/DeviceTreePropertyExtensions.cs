/*
 * Adds a lookup by exact name over device tree properties, returning the first match or the
 * default value when none matches.
 */
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using System.Collections.Generic;
using System.Linq;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility;
public static class DeviceTreePropertyExtensions
{
    public static DeviceTreeProperty Find(this IEnumerable<DeviceTreeProperty> properties, string name)
    {
        return properties.FirstOrDefault(p => p.Name == name);
    }
}
