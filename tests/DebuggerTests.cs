/*
 * Opens boards through the plugin's serial refresh and its system builder. A board the plugin does
 * not know opens the generic debugger, whose capture settings reach its data provider. A system
 * built from a board name finds its Markdown documentation in the plugin assembly's folder.
 */
using Avalonia.Headless.XUnit;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Common.Markdown;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using EvalStudio.Plugins.ADAQ776X;
using Xunit;

namespace Tests;

public class DebuggerTests
{
    [AvaloniaFact] // the unknown board opens the generic debugger, whose capture settings reach its provider
    public async Task DebuggerCapturesTheBoardsTone()
    {
        Rig.UseBoards();
        var controllers = await Rig.RefreshAsync<ADAQ776XPlugin>(new DevicesSettings.SerialPortDevice { PortName = "COM9", BaudRate = 115200 });
        // The controller is picked by HardwareId, which combines backend, port and baud rate.
        var unknown = controllers.OfType<IIOController>().Single(c => c.HardwareId == "serial:COM9,115200");
        var debugger = Assert.IsType<GenericIIODebugger>((await Rig.OpenSystemAsync(unknown)).Nodes.Single());
        var analysis = debugger.Children.Single().Children.OfType<AnalysisNode>().Single();
        // samplecountperchannel sets how many samples a capture takes, so RawData has 500 entries.
        Assert.True(await ((IParameter<int>)analysis.Parameters.Single(p => p.UniqueId == "samplecountperchannel")).TrySetDataAsync(500));
        await analysis.CaptureAsync();
        var raw = analysis.Channels.Single().RawData;
        Assert.Equal(500, raw.Length);
        Assert.InRange(raw.Max() - raw.Min(), 2500, 3100); // the board's 1500-count tone around mid-scale
    }

    [AvaloniaFact]
    public async Task BoardDocumentationOpensFromThePluginsFolder()
    {
        Rig.UseBoards();
        await Rig.StartAsync<ADAQ776XPlugin>();
        var builder = new SimpleSystemBuilder(null, typeof(IIOController));
        // The system info comes from the board name alone, and the built system has a single node
        // with a Markdown child.
        var system = (await builder.BuildSystemAsync((await builder.BuildSystemInfoAsync(["EV-ADAQ7769-1FMC1Z"]))!))!;
        var doc = system.Nodes.Single().Children.OfType<MarkdownNode>().Single();
        await doc.OpenAsync();
        // The path must be Documentation/Documentation.md next to the plugin assembly.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(ADAQ776XPlugin).Assembly.Location)!, "Documentation", "Documentation.md"), doc.FilePath);
    }
}
