using System.Runtime.CompilerServices;
using DortaTor.Desktop.Kitana;
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.EvalSystem;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.Configuration;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.ControllerFinder;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;
using DortaTor.Desktop.Kitana.Transactions;
using EvalStudio.Plugins.ADAQ776X;
using Splat;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

namespace Tests;

/// <summary>The host's part the tests share: emulated boards, host services and plug-ins, the settings tab, the finder, a system.</summary>
static class Rig
{
    const string Uri = "usb:3.2.5";

    /// <summary>The repository's root (the folder above tests/).</summary>
    public static readonly string Root = Path.GetDirectoryName(Path.GetDirectoryName(Here()))!;

    static string Here([CallerFilePath] string file = "") => file;

    static string Stubs => Path.Combine(Root, "stubs", "iio", "boards");

    /// <summary>Points IIO_BOARDS at the folder (by default stubs/iio/boards) and returns it.</summary>
    public static string UseBoards(string? folder = null)
    {
        Environment.SetEnvironmentVariable("IIO_BOARDS", folder ??= Stubs);
        return folder;
    }

    /// <summary>Copies the named emulated boards (all when none is named), each edited as given, into the folder; IIO_BOARDS points at it.</summary>
    public static string CopyBoards(string folder, Func<string, string>? edit, params string[] boards)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in boards.Length > 0 ? boards.Select(b => Path.Combine(Stubs, b)) : Directory.GetFiles(Stubs))
        {
            var xml = File.ReadAllText(file);
            File.WriteAllText(Path.Combine(folder, Path.GetFileName(file)), edit?.Invoke(xml) ?? xml);
        }
        return UseBoards(folder);
    }

    /// <summary>A copy of the emulated ADAQ7769 (edited as given) in a folder of its own, so its state stays with the test.</summary>
    public static string Board(Func<string, string>? edit = null) =>
        CopyBoards(Directory.CreateTempSubdirectory("attr-board-").FullName, edit, "adaq7769.xml");

    public static IHardwareService Hardware => Locator.Current.GetService<IHardwareService>()!;

    /// <summary>The "Additional IIO Devices" settings tab.</summary>
    public static CustomSettingsTabViewModel DevicesTab => Locator.Current.GetService<ICustomUserSettingsService>()!
        .GetCustomSettingsTabs().Single(t => t.Header == HardwareIIOPlugin.IIODevicesSettingsHeader);

    /// <summary>Registers the host services (settings in the file given, else in a new one) and loads the IIO and the board plug-in.</summary>
    public static async Task<PluginManager> StartAsync<TBoard>(string? settings = null) where TBoard : PluginBase, new()
    {
        var plugins = HostServices.Register(settings ?? Path.Combine(Path.GetTempPath(), $"rig-{Guid.NewGuid()}.json"), TextReader.Null, TextWriter.Null);
        await plugins.LoadAsync<HardwareIIOPlugin>();
        await plugins.LoadAsync<TBoard>();
        return plugins;
    }

    /// <summary>Starts the host, saves the serial/ethernet devices in the settings tab and refreshes the finder: the controllers.</summary>
    public static async Task<IReadOnlyList<IController>> RefreshAsync<TBoard>(params object[] devices) where TBoard : PluginBase, new()
    {
        await StartAsync<TBoard>();
        var tab = DevicesTab;
        tab.Items.OfType<SerialPortDevicesSettingsParameter>().Single().Devices.AddRange(devices.OfType<SerialPortDevice>());
        tab.Items.OfType<EthernetDevicesSettingsParameter>().Single().Devices.AddRange(devices.OfType<EthernetDevice>());
        Locator.Current.GetService<CustomUserSettingsService>()!.Save(tab);
        await Locator.Current.GetService<IIOControllerFinder>()!.RefreshAsync();
        return Hardware.Controllers;
    }

    /// <summary>Builds the controller's system from its system info and opens it.</summary>
    public static async Task<EvalSystem> OpenSystemAsync(IController controller)
    {
        var system = (await controller.SystemBuilder!.BuildSystemAsync(controller.SystemInfo!))!;
        await Hardware.OpenSystemAsync(controller, system);
        return system;
    }

    /// <summary>Opens a system of the node type on the controller (by default a controller on the board), as the host does.</summary>
    public static async Task<T> OpenAsync<T>(IController? controller = null) where T : ObjectNode
    {
        var adaq = (await StartAsync<ADAQ776XPlugin>()).Plugins.OfType<ADAQ776XPlugin>().Single();
        controller ??= await IIOController.CreateAsync(Uri);
        var node = SimpleSystemBuilder.CreateNode(typeof(T));
        await Hardware.OpenSystemAsync(controller!, new EvalSystem(new EvalSystemInfo([]) { Metadata = adaq.Metadata }, Uri, [node]));
        return (T)node;
    }

    /// <summary>The board seen through a second context of its own.</summary>
    public static iio.Device Device() => new iio.Context(Uri).devices.Single();

    public static T Tab<T>(ObjectNode node) => node.Children.OfType<IIODefaultObjectNode>().Single().Children.OfType<T>().Single();

    public static Task<TransactionStub> PressAsync(BentoBoxNode tab, string id) =>
        ((ButtonParameter)tab.Toolbars.SelectMany(t => t).Single(p => p.UniqueId == id)).PressAsync();

    public static AttributeParameter Attribute(IIODeviceNode node, string id) =>
        (AttributeParameter)node.Parameters.Single(p => p.UniqueId == id);
}
