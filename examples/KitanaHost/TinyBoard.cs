// The example's tiny board: what a tiny board's plug-in declares (as the ADAQ776X plug-in does for its board), here for
// the emulated tiny serial board (stubs/iio/boards/tiny.xml, mezzanine EVAL-TINYADC-ARDZ). The host loads the plug-in,
// finds the node class by the board id and creates the tabs the attributes name; IIOTinyDeviceNode adds the System
// Configuration tab, and the firmware files below the plug-in's Firmware folder are offered for Apply Firmware.
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter.Items;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

namespace KitanaHost;

[Plugin("Board.TinyADC", "Tiny ADC", "Example plug-in for the emulated tiny ADC board", null, null, "0.1.0")]
public class TinyBoardPlugin : PluginBase
{
}

[EvalBoardId("EVAL-TINYADC-ARDZ", "Tiny ADC")]
[IIOLite("Attributes", IsDefaultView = true)]
public class TinyBoard : IIOTinyDeviceNode, IFirmwareResourceProvider
{
    public override string Title { get; set; } = "Tiny ADC";

    public override string IIODeviceName => "tiny-adc";

    public IEnumerable<ParameterItem<string>> GetFirmwareFileLookup() =>
        Directory.GetFiles(Path.Combine(this.GetEvalSystem()!.Info.Metadata!.LoadContext!.LoadPath, "Firmware")).Order()
            .Select(f => new ParameterItem<string>(f, Path.GetFileNameWithoutExtension(f)));
}
