/*
 * Registers the ADAQ776X family plugin with its identifier, display name, description and version.
 * DoLoad is empty, so loading does no extra work.
 */
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;

namespace EvalStudio.Plugins.ADAQ776X;

[Plugin("Board.ADAQ776X", "ADAQ776X",
"Evaluation Studio plugin for ADAQ776X family (ADAQ7767, ADAQ7768, ADAQ7769, AD7768-1). " +
"ADAQ7769 is a high input impedance, programmable gain, 24-bit 1MSPS, Alias-Free uModule DAQ Solution",
null, null, "0.2.0")]
public class ADAQ776XPlugin : PluginBase
{
    protected override void DoLoad()
    {
    }
}
