using Avalonia.Headless.XUnit;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Common.Markdown;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.EvalStudioDiagramViewer.Plugin;
using EvalStudio.Plugins.ADAQ776X;
using Xunit;

namespace Tests;

public class DebuggerTests
{
    [AvaloniaFact] // H10
    public async Task UnknownBoardAndDebugActionOpenTheDebugger()
    {
        Rig.UseBoards();
        await Rig.RefreshAsync<ADAQ776XPlugin>(new DevicesSettings.SerialPortDevice { PortName = "COM9", BaudRate = 115200 });
        var hardware = Rig.Hardware;
        var unknown = hardware.Controllers.OfType<IIOController>().Single(c => c.HardwareId == "serial:COM9,115200");
        Assert.Equal("EVAL-UNKNOWN-1Z (Debug)", unknown.SystemInfo!.Title);
        await Rig.OpenSystemAsync(unknown);

        var adaq = hardware.Controllers.OfType<LinuxIIOController>().Single();
        var stub = await adaq.CustomTileActions.Single(a => a.DisplayText == "Debug").ClickAsync();
        Assert.Equal(TransactionOutcome.Success, stub.Outcome);
        var debuggers = hardware.OpenSystems.Select(s => Assert.IsType<GenericIIODebugger>(s.Nodes.Single())).ToArray();
        Assert.Equal(["mystery-adc", "adaq7769-1"], debuggers.Select(d => d.Children.Single().Title));
        Assert.Same(adaq, hardware.OpenSystems[1].Controller);

        var device = debuggers[0].Children.Single();
        Assert.IsType<IIOAttributesBentoBoxNode>(device.Children[0]);
        var analysis = Assert.IsType<AnalysisNode>(device.Children[1]);
        Assert.Equal("GenericIIODataProvider", analysis.DataProvider.GetType().Name);
        // The [Configurable] capture settings reach the provider.
        Assert.True(await ((IParameter<int>)analysis.Parameters.Single(p => p.UniqueId == "samplecountperchannel")).TrySetDataAsync(1000));
        var results = await analysis.CaptureAsync();
        Assert.Equal(["Waveform", "FFT", "Histogram"], results.Select(r => r.Analyzer.Title));
        var raw = analysis.Channels.Single().RawData;
        Assert.Equal(1000, raw.Length);
        Assert.InRange(raw.Max() - raw.Min(), 2500, 3100); // the board's 1500-count tone around mid-scale
    }

    [AvaloniaFact] // A4 (and D7 through the board's own [Diagram])
    public async Task BoardDocumentationAndBlockDiagramOpenFromThePluginsFolder()
    {
        Rig.UseBoards();
        await Rig.StartAsync<ADAQ776XPlugin>();
        var builder = new SimpleSystemBuilder(null, typeof(IIOController));
        var system = (await builder.BuildSystemAsync((await builder.BuildSystemInfoAsync(["EV-ADAQ7769-1FMC1Z"]))!))!;
        var board = system.Nodes.Single();

        var doc = board.Children.OfType<MarkdownNode>().Single();
        await doc.OpenAsync();
        Assert.EndsWith(Path.Combine("Documentation", "Documentation.md"), doc.FilePath);
        Assert.StartsWith("# ADAQ776X", doc.Content);
        var diagram = board.Children.OfType<DiagramNode>().Single();
        await diagram.OpenAsync();
        Assert.Equal(("Block Diagram", null), (diagram.Title, diagram.Error));
        Assert.StartsWith("<svg", Assert.Single(diagram.Result!.Elements).Value.Attributes["Svg"].Value);

        var missing = new DocumentationAttribute("Missing", @"Documentation\Missing.md").CreateNode();
        await board.AddChildrenAsync(missing);
        await Assert.ThrowsAsync<FileNotFoundException>(missing.OpenAsync);
    }
}
