namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

/// <summary>
/// Marks a device node that brings the resources of a Linux Reference Carrier setup.
/// </summary>
public interface ILRCResourcesProvider
{
}
