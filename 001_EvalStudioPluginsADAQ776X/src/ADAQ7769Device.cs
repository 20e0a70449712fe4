/*
 * Declares the ADAQ7769 evaluation board as an IIO device node. Its attributes attach a memory
 * map, an attribute view, documentation, a block diagram, an analysis view with waveform, FFT and
 * histogram analyzers, and FFT settings. After base initialization, it finds the first analysis
 * child node. It sets that node's data provider to capture 4-byte samples, 1000 per channel, in a
 * non-circular buffer with channels that cannot be disabled, and hands it the device's channels.
 */
using DortaTor.Desktop.Kitana.Analysis.Analyzers;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;
using DortaTor.Desktop.Kitana.Plugin.Common.Markdown;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.EvalStudioDiagramViewer.Plugin;
using EvalStudio.Plugins.ADAQ776X.Analyzers;

namespace EvalStudio.Plugins.ADAQ776X;

[EvalBoardId("EV-ADAQ7769-1FMC1Z", "ADAQ7769")]
[MemoryMap("ADAQ7769.space", typeof(IIORegisterController), "Memory Map")]
[IIOLite("Attributes", IsDefaultView = true)]
[Documentation("Documentation", @"Documentation\Documentation.md")]
[Diagram("ADAQ776X.svg", "Block Diagram")]
[Analysis("Analysis", typeof(IIOChannelDataProvider), new Type[] { typeof(ADAQ776XWaveformAnalyzer), typeof(ADAQ776XFFTAnalyzer), typeof(HistogramAnalyzer) }, new string[] { })]
[Extension(typeof(FFTSettingsNode), "FFT Settings")]
public class ADAQ7769Device : IIOLRCDeviceNode
{
    public override string Title { get; set; } = "ADAQ7769";

    public override string IIODeviceName => "adaq7769-1";

    public override string LRCResourcesJsonFileName => "ADAQ7769.json";

    public override IEnumerable<string> ExpectedIIODeviceNames => ["adaq7769-1"];

    public override Func<IEnumerable<DeviceTreeProperty>, string?> BitstreamFilePathLocator
    {
        get
        {
            // The locator ignores the device tree properties and returns the same relative
            // bitstream path every time.
            return (IEnumerable<DeviceTreeProperty> properties) => "adaq776x/bit/system_top.bit.bin";
        }
    }

    public override async Task InitializeNodeAsync()
    {
        // Runs before the lookup below, which reads Children and Channels.
        await base.InitializeNodeAsync();

        var analysisNode = Children.OfType<AnalysisNode>().FirstOrDefault();
        // If there is no analysis node, or its provider is not an IIOChannelDataProvider, the node
        // keeps its defaults.
        if (analysisNode?.DataProvider is IIOChannelDataProvider adaq)
        {
            // With 4 bytes per sample, 1000 samples make 4000 bytes per channel for each capture.
            adaq.BytesPerSample = 4;
            adaq.SampleCountPerChannel = 1000;
            adaq.CircularBuffer = false;
            adaq.CanDisableChannels = false;
            analysisNode.Channels = Channels;
        }
    }
}
