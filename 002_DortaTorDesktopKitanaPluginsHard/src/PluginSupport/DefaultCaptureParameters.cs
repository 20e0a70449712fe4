/*
 * Holds default capture settings: 0x10000 (65536) samples, interleaved.
 */
namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

public record DefaultCaptureParameters
{
    public int SampleCount { get; set; } = 0x10000;
    public bool Interleaved { get; set; } = true;
}
