/*
 * Opens a tiny IIO board through a test board plug-in and exercises its system-configuration tab:
 * syncing a setting, applying it, and copying firmware to the board's drive. Each instance copies
 * tiny.xml into its own folder with the drive path rewritten to a unique temporary folder, so
 * tests never share a drive. TinyTestBoard reads its firmware path from a static field that
 * OpenAsync sets just before opening, and Dispose removes both folders.
 */
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Items;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Transactions;
using Xunit;

namespace Tests;

[Plugin("Tests.TinyBoard", "Tiny test board", "The tiny board node as a board plug-in declares it")]
public class TinyTestPlugin : PluginBase
{
}

[EvalBoardId("EVAL-TINYADC-ARDZ", "Tiny ADC")]
[IIOLite("Attributes")]
public class TinyTestBoard : IIOTinyDeviceNode, IFirmwareResourceProvider
{
    /// <summary>
    /// Static, so all instances share it; OpenAsync writes the firmware file and sets this path
    /// before the board is opened, and the lookup returns just that one path.
    /// </summary>
    internal static string Firmware = string.Empty;

    public override string IIODeviceName => "tiny-adc";

    public IEnumerable<ParameterItem<string>> GetFirmwareFileLookup() => [new(Firmware)];
}

/// <summary>The tiny board, on a copy of stubs/iio/boards/tiny.xml whose USB drive is a folder of its own.</summary>
public class TinyTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("tiny-tests").FullName;
    private readonly string driveName = $"iio-emu/tiny-tests-{Guid.NewGuid():N}";
    private string Drive => Path.Combine(Path.GetTempPath(), driveName);

    public void Dispose()
    {
        Directory.Delete(folder, true);
        // The drive may already be gone, as in the test that deletes it, hence the check.
        if (Directory.Exists(Drive)) Directory.Delete(Drive, true);
    }

    /// <summary>Finds the tiny board (board file changed by <paramref name="edit"/>) and opens it as TinyTestBoard.</summary>
    private async Task<(TinyIIOController, TinyTestBoard, IIOSystemConfigBentoBoxNode)> OpenAsync(Func<string, string>? edit = null)
    {
        // The unique drive path is swapped in first, then the caller's edit runs on the result;
        // the identity function is used when no edit is given.
        Rig.CopyBoards(folder, xml => (edit ?? (x => x))(xml.Replace("iio-emu/tiny-drive", driveName)), "tiny.xml");
        File.WriteAllText(TinyTestBoard.Firmware = Path.Combine(folder, "tiny-fw.bin"), "firmware");
        // Only COM7 at 230400 is saved, and exactly one tiny controller must result.
        var controller = (await Rig.RefreshAsync<TinyTestPlugin>(new DevicesSettings.SerialPortDevice { PortName = "COM7", BaudRate = 230400 }))
            .OfType<TinyIIOController>().Single();
        var board = (TinyTestBoard)(await Rig.OpenSystemAsync(controller)).Nodes.Single();
        return (controller, board, board.Children.Single().Children.OfType<IIOSystemConfigBentoBoxNode>().Single());
    }

    private static Task<TransactionStub> PressAsync(IIOSystemConfigBentoBoxNode tab, string button) =>
        tab.Toolbars.SelectMany(t => t).OfType<ButtonParameter>().Single(b => b.UniqueId == button).PressAsync();

    private static IParameter Setting(IIOSystemConfigBentoBoxNode tab, string id) =>
        tab.ParameterCollections.SelectMany(c => c).Single(p => p.UniqueId == id);

    [AvaloniaFact] // the tab's groups; a change is synced and rebuilds the tab; Apply Configuration; the board holds it
    public async Task SystemConfiguration_ChangeSyncsAndRebuilds_ApplyConfigurationKeepsItOnTheBoard()
    {
        var (_, _, tab) = await OpenAsync();
        Assert.Equal(["Mode Selector", "system_config", "voltage0", "voltage1"], tab.ParameterCollections.Select(c => c.Name));
        var mode = (AttributeParameter)Setting(tab, "adc_mode");
        Assert.True(await mode.TrySetDataAsync("single_shot"));
        // The change is synced and the tab rebuilt asynchronously; this waits up to 100 polls of
        // 50 ms, five seconds, for adc_mode to be held by a new parameter object.
        for (var i = 0; i < 100 && Setting(tab, "adc_mode") == mode; i++) await Task.Delay(50);
        Assert.NotSame(mode, Setting(tab, "adc_mode"));

        Assert.Equal(TransactionOutcome.Success, (await PressAsync(tab, "applySystemConfigButton")).Outcome);
        // The new parameter is read at the hardware level, so the value is checked on the board
        // rather than in software.
        Assert.Equal("single_shot", await ((AttributeParameter)Setting(tab, "adc_mode")).GetDataAsync(DataLevel.Hardware));
    }

    [AvaloniaFact] // Apply Firmware: the file lands on the board's drive, the board comes back on COM8 and the controller follows;
    // a second tiny board on COM70, listed first on USB, is left alone
    public async Task ApplyFirmware_CopiesTheFileToTheDrive_ControllerReconnectsOnTheNewPort()
    {
        // A second board file made from tiny.xml with its ports, id and drive changed; it stays in
        // the folder because CopyBoards only rewrites tiny.xml.
        File.WriteAllText(Path.Combine(folder, "a-tiny.xml"), File.ReadAllText(Path.Combine(Rig.Root, "stubs", "iio", "boards", "tiny.xml"))
            .Replace("COM7,", "COM70,").Replace("COM8,", "COM80,").Replace("EMU0007", "EMU0070").Replace("tiny-drive", "no-drive"));
        var (controller, board, tab) = await OpenAsync();
        var stub = (TransactionStub<bool>)await PressAsync(tab, "applyFirmwareButton");
        Assert.Equal(TransactionOutcome.Success, stub.Outcome);
        Assert.True(stub.Result);
        Assert.Equal("firmware", File.ReadAllText(Path.Combine(Drive, "tiny-fw.bin")));
        // Both the controller and the board node must have moved to the new port at the same baud
        // rate.
        Assert.Equal("serial:COM8,230400", controller.Context!.Uri);
        Assert.Equal("serial:COM8,230400", board.Context!.Uri);
    }

    [AvaloniaFact] // no hw_carrier: no controller board, nothing is copied
    public async Task ApplyFirmware_FailsWithoutCarrier()
    {
        // Removing the hw_carrier context attribute leaves the board without controller board
        // information.
        var (_, _, tab) = await OpenAsync(xml => Regex.Replace(xml, "<context-attribute name=\"hw_carrier\"[^>]*/>", ""));
        var stub = await PressAsync(tab, "applyFirmwareButton");
        Assert.Equal(TransactionOutcome.Failure, stub.Outcome);
        Assert.Equal("Controller board information is not available.", Assert.Single(stub.Exceptions).Message);
        // The drive is left empty, so the failure came before any copy.
        Assert.Empty(Directory.GetFiles(Drive));
    }

    [AvaloniaFact] // the board's drive is gone: the load fails and the controller stays where it was
    public async Task ApplyFirmware_FailsWithoutDrive()
    {
        var (controller, _, tab) = await OpenAsync();
        // Deleting the drive after opening makes the copy target missing at the moment Apply
        // Firmware runs.
        Directory.Delete(Drive, true);
        var stub = await PressAsync(tab, "applyFirmwareButton");
        Assert.Equal(TransactionOutcome.Failure, stub.Outcome);
        Assert.Equal("Controller board root drive is not available or does not exist.", Assert.Single(stub.Exceptions).Message);
        Assert.Equal("serial:COM7,230400", controller.Context!.Uri);
    }
}
