/*
 * Drives the two plug-ins through the host's services against a per-test copy of every board file:
 * the constructor copies the files into a temporary folder and points IIO_BOARDS at it, and
 * Dispose deletes that folder. StartAsync keeps settings in this instance's settings.json, so a
 * second start reads back what the first saved. RefreshAsync instead starts a host on a fresh
 * settings file, stores the given serial and ethernet entries, runs the controller finder and
 * returns the controllers. At picks the one IIO controller whose context URI matches.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Common.Markdown;
using DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.ControllerFinder;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;
using DortaTor.EvalStudioDiagramViewer.Plugin;
using EvalStudio.Plugins.ADAQ776X;
using EvalStudio.Plugins.ADAQ776X.Analyzers;
using Splat;
using Xunit;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

namespace Tests;

/// <summary>The host's part for the two plug-ins (as examples/KitanaHost does it), on a copy of the emulated boards.</summary>
public class HostTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("host-tests").FullName;
    private string Boards => Path.Combine(folder, "boards");
    private string SettingsFile => Path.Combine(folder, "settings.json");

    public HostTests() => Rig.CopyBoards(Boards, null);

    public void Dispose() => Directory.Delete(folder, true);

    private static IHardwareService Hardware => Rig.Hardware;

    private static CustomSettingsTabViewModel Tab => Rig.DevicesTab;

    private Task<PluginManager> StartAsync() => Rig.StartAsync<ADAQ776XPlugin>(SettingsFile);

    private static Task<IReadOnlyList<IController>> RefreshAsync(params object[] devices) => Rig.RefreshAsync<ADAQ776XPlugin>(devices);

    /// <summary>
    /// Single throws when no controller has the URI or more than one does, so a duplicate
    /// controller fails the test as surely as a missing one.
    /// </summary>
    private static IIOController At(IReadOnlyList<IController> controllers, string uri) =>
        controllers.OfType<IIOController>().Single(c => c.Context!.Uri == uri);

    [Fact]
    public async Task PluginLoadRegistersTinyBoardsAndSettingsTab_SavedReadBack_UnloadUnregisters()
    {
        // Splat's Locator.Current is process-wide, so boards from earlier tests may already be
        // registered; the count lets the next line skip them and name only the ones this load
        // added.
        var before = Locator.Current.GetServices<ITinyIIOControllerBoard>().Count();
        await StartAsync();
        var boards = Locator.Current.GetServices<ITinyIIOControllerBoard>().Skip(before).Select(b => b.GetType().Name).Order();
        Assert.Equal(["H563ControllerBoard", "SDPK1ControllerBoard", "UnknownIIOControllerBoard"], boards);

        // Enabled = false differs from what an entry gets when the flag is not set, so the check
        // after the second start shows the flag itself was saved.
        Tab.Items.OfType<SerialPortDevicesSettingsParameter>().Single().Devices.Add(new SerialPortDevice { PortName = "COM9", BaudRate = 115200, Enabled = false });
        Tab.Items.OfType<EthernetDevicesSettingsParameter>().Single().Devices.Add(new EthernetDevice { Host = "127.0.0.1" });
        Locator.Current.GetService<CustomUserSettingsService>()!.Save(Tab);

        // A new host reads the file back into the tab when the plugin registers it.
        var plugins = await StartAsync();
        var serial = Assert.Single(Tab.Items.OfType<SerialPortDevicesSettingsParameter>().Single().Devices);
        Assert.Equal(("COM9", 115200, false), (serial.PortName, serial.BaudRate, serial.Enabled));
        Assert.Equal("127.0.0.1", Assert.Single(Tab.Items.OfType<EthernetDevicesSettingsParameter>().Single().Devices).Host);

        // ToList copies the plugin list before each Unload runs; afterwards no custom settings tab
        // is left, so unloading took away the devices tab.
        plugins.Plugins.ToList().ForEach(plugins.Unload);
        Assert.Empty(Locator.Current.GetService<ICustomUserSettingsService>()!.GetCustomSettingsTabs());
    }

    [Fact]
    public async Task RefreshFindsSettingsAndScannedBoards_KeepsIpOfPair_DetachesGoneBoard()
    {
        // RefreshAsync saves both entries and runs the finder; the scan of the board files adds
        // its own controllers on top of the saved ones.
        var controllers = await RefreshAsync(new SerialPortDevice { PortName = "COM9", BaudRate = 115200 }, new EthernetDevice { Host = "127.0.0.1" });
        // The scan finds ip:127.0.0.1 and usb:3.2.5 with one hw_session_id: only the ip one stays.
        Assert.Equal(["ip:127.0.0.1", "serial:COM9,115200"], controllers.OfType<IIOController>().Select(c => c.Context!.Uri).Order());
        Assert.IsType<LinuxIIOController>(At(controllers, "ip:127.0.0.1"));

        // unknown.xml holds the board answering on serial:COM9, so removing it from this test's
        // copy makes that board disappear; the next refresh must detach its controller and keep
        // the ip one.
        File.Delete(Path.Combine(Boards, "unknown.xml"));
        await Locator.Current.GetService<IIOControllerFinder>()!.RefreshAsync();
        Assert.Equal(["ip:127.0.0.1"], Hardware.Controllers.OfType<IIOController>().Select(c => c.Context!.Uri));
    }

    [Fact]
    public async Task DisabledSettingsEntryIsNotOpened()
    {
        // The entry stays in the settings, but the finder must not open a serial controller for
        // it.
        var controllers = await RefreshAsync(new SerialPortDevice { PortName = "COM9", BaudRate = 115200, Enabled = false });
        Assert.DoesNotContain(controllers.OfType<IIOController>(), c => c.Context!.Uri.StartsWith("serial:"));
    }

    [Fact]
    public async Task SystemInfoFromMezzanineAndCarrier_StateFromPing_DebugAction()
    {
        // No BaudRate is set here, yet the tiny controller below is found under a URI ending in
        // 230400.
        var controllers = await RefreshAsync(new SerialPortDevice { PortName = "COM7" });
        var linux = At(controllers, "ip:127.0.0.1");
        Assert.Equal(("ADAQ7769", "Zynq Carrier"), (linux.SystemInfo!.Title, linux.SystemInfo.ControllerCompatibility));
        Assert.Equal(nameof(ADAQ7769Device), Assert.Single(linux.SystemInfo.Extensions).Name);
        Assert.Equal(TransportMode.Local, linux.Transport);
        Assert.Equal(ControllerAttachmentState.Ready, linux.AttachmentState);

        var tiny = Assert.IsType<TinyIIOController>(At(controllers, "serial:COM7,230400"));
        Assert.Equal("H563ControllerBoard", tiny.ControllerBoardInfo!.GetType().Name);
        Assert.Equal(ControllerAttachmentState.Ready, tiny.AttachmentState); // no ping: answered by a register read

        // The Debug tile action opens a system on the tiny controller; an empty exception list on
        // its stub and a single GenericIIODebugger node in that system show the action built and
        // opened it.
        var stub = await tiny.CustomTileActions.Single(a => a.DisplayText == "Debug").ClickAsync();
        Assert.Empty(stub.Exceptions);
        Assert.IsType<GenericIIODebugger>(Assert.Single(Hardware.OpenSystems.Single(s => s.Controller == tiny).Nodes));
    }

    [Fact]
    public async Task UnknownMezzanineAndCarrier_GetDebuggerAndUnknownBoard()
    {
        // COM9 at 115200 is the board with an unrecognized mezzanine and carrier, which gets a
        // generic debugger system and the unknown controller board.
        var tiny = Assert.IsType<TinyIIOController>(At(await RefreshAsync(new SerialPortDevice { PortName = "COM9", BaudRate = 115200 }), "serial:COM9,115200"));
        Assert.Equal("EVAL-UNKNOWN-1Z (Debug)", tiny.SystemInfo!.Title);
        Assert.Equal(typeof(GenericIIODebugger).FullName, Assert.Single(tiny.SystemInfo.Extensions).Contract);
        Assert.IsType<UnknownIIOControllerBoard>(tiny.ControllerBoardInfo);
    }

    [Fact]
    public async Task RefusedUriMakesNoController_FailedUriUpdateReverts()
    {
        // COM5 is configured but no controller with a serial URI results, so the refused URI is
        // dropped rather than kept as a controller.
        var controllers = await RefreshAsync(new SerialPortDevice { PortName = "COM5" });
        Assert.DoesNotContain(controllers.OfType<IIOController>(), c => c.Context!.Uri.StartsWith("serial:"));

        var linux = At(controllers, "ip:127.0.0.1");
        // TryUpdateContextUriAsync is non-public, so it is reached through reflection; Invoke
        // returns the Task<bool> as object, hence the cast before awaiting.
        var update = typeof(IIOController).GetMethod("TryUpdateContextUriAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.False(await (Task<bool>)update.Invoke(linux, ["ip:no-such-board"])!);
        // After the false result, the URI, attachment state and system info must all be the ones
        // from before the call.
        Assert.Equal("ip:127.0.0.1", linux.Context!.Uri);
        Assert.Equal(ControllerAttachmentState.Ready, linux.AttachmentState);
        Assert.Equal("ADAQ7769", linux.SystemInfo!.Title);
    }

    [AvaloniaFact]
    public async Task Adaq7769OpensWithItsChildrenAndCaptureSettings()
    {
        // RefreshAsync with no entries still yields the ip controller found by the scan;
        // OpenSystemAsync builds its system from its system info and opens it.
        var linux = At(await RefreshAsync(), "ip:127.0.0.1");
        var system = await Rig.OpenSystemAsync(linux);

        var board = Assert.IsType<ADAQ7769Device>(Assert.Single(system.Nodes));
        Assert.True(board.IsInitialized);
        foreach (var type in new[] { typeof(MemoryMapNode), typeof(IIODefaultObjectNode), typeof(MarkdownNode), typeof(DiagramNode), typeof(AnalysisNode), typeof(FFTSettingsNode) })
            Assert.Single(board.Children, c => c.GetType() == type);
        var analysis = board.Children.OfType<AnalysisNode>().Single();
        Assert.Equal([typeof(ADAQ776XWaveformAnalyzer), typeof(ADAQ776XFFTAnalyzer), typeof(DortaTor.Desktop.Kitana.Analysis.Analyzers.HistogramAnalyzer)],
            analysis.Analyzers.Select(a => a.GetType()));
        var provider = Assert.IsType<IIOChannelDataProvider>(analysis.DataProvider);
        // The tuple checks four buffer settings at once: 4 bytes per sample, 1000 samples per
        // channel, no circular buffer and channels that cannot be disabled.
        Assert.Equal((4, 1000, false, false), (provider.BytesPerSample, provider.SampleCountPerChannel, provider.CircularBuffer, provider.CanDisableChannels));
        Assert.Equal(["voltage0"], analysis.Channels.Select(c => c.Name));
    }
}
