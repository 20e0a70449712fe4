using System.Reflection;
using Avalonia.Headless.XUnit;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Linux;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Transactions;
using EvalStudio.Plugins.ADAQ776X;
using Xunit;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux.DeviceTreeProperty;

namespace Tests;

/// <summary>The ADAQ7769 on the Linux carrier over SSH (needs the board stand-in: bash stubs/board/start.sh).</summary>
public class LinuxTests
{
    private const string Carrier = "/root/eval/carriers/zynq_carrier", Active = "/root/eval/evb_active";

    public LinuxTests() => Rig.UseBoards();

    private static async Task<LinuxIIOController> RefreshAsync() =>
        (await Rig.RefreshAsync<ADAQ776XPlugin>(new DevicesSettings.EthernetDevice { Host = "127.0.0.1" })).OfType<LinuxIIOController>().Single();

    /// <summary>Empties the board's carrier and active folders (a freshly flashed board), then opens it.</summary>
    private async Task<(LinuxIIOController, ADAQ7769Device)> OpenFreshAsync()
    {
        var linux = await RefreshAsync();
        // Wiping both folders removes the files a previous open left, so the setup has to copy
        // them again.
        linux.SSHClient!.RunCommand($"rm -rf {Carrier}/* {Active}/*");
        return (linux, await OpenAsync(linux));
    }

    private static async Task<ADAQ7769Device> OpenAsync(LinuxIIOController linux) =>
        Assert.IsType<ADAQ7769Device>(Assert.Single((await Rig.OpenSystemAsync(linux)).Nodes));

    /// <summary>
    /// Sends one command through the shell handler with the board as its context and returns its
    /// output; the handler must report success even when the command itself fails, whose result
    /// then comes back as the text Error.
    /// </summary>
    private static async Task<string> ShellAsync(ADAQ7769Device board, string command)
    {
        var stub = new SendShellCommandHandler { Context = board }.ExecuteAsync(new SendShellCommandHandler.ShellCommandProperties(command));
        await stub;
        Assert.Equal(TransactionOutcome.Success, stub.Outcome);
        return stub.Result!;
    }

    private static ButtonParameter Button(IIODeviceTreePropertiesBentoBoxNode tab, string id) =>
        tab.Toolbars.SelectMany(t => t).OfType<ButtonParameter>().Single(b => b.UniqueId == id);

    private static IIODeviceTreePropertiesBentoBoxNode DtTab(ADAQ7769Device board) =>
        board.Children.OfType<IIODefaultObjectNode>().Single().Children.OfType<IIODeviceTreePropertiesBentoBoxNode>().Single();

    [AvaloniaFact]
    public async Task OpenSetsUpTheBoard_SecondOpenCopiesNothing()
    {
        var (linux, board) = await OpenFreshAsync();
        Assert.True(board.IsLRCSetupSuccessful);

        // The glob covers each file in the carrier's adaq776x subfolders and in the active folder,
        // the set whose change times are compared across two opens.
        var files = $"{Carrier}/adaq776x/*/* {Active}/*";
        var local = Path.Combine(AppContext.BaseDirectory, "Resources", "zynq_carrier", "adaq776x", "bit", "system_top.bit.bin");
        // The SHA-1 of the local bitstream under the test output's Resources folder, as lowercase
        // hex, must equal what the board's script reports for the active copy.
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(File.ReadAllBytes(local)));
        Assert.Equal(sha, linux.SSHClient!.RunCommand($"/root/eval/bin/get_sha1sum.sh {Active}/system_top.bit.bin").Result.Trim());
        Assert.Equal("adaq7769-1.dtbo evb.cfg hw_mezzanine system_top.bit.bin", linux.SSHClient.RunCommand($"ls {Active} | xargs").Result.Trim());
        Assert.Equal("EV-ADAQ7769-1FMC1Z", linux.SSHClient.RunCommand($"cat {Active}/hw_mezzanine").Result.Trim());
        Assert.Equal("heartbeat", linux.SSHClient.RunCommand("cat /sys/class/leds/ld0/trigger").Result.Trim());

        // stat prints each file's name and status-change time; identical output after the second
        // open means no file was rewritten or replaced.
        var before = linux.SSHClient.RunCommand($"stat -c '%n %z' {files}").Result;
        Assert.True((await OpenAsync(linux)).IsLRCSetupSuccessful);
        Assert.Equal(before, linux.SSHClient.RunCommand($"stat -c '%n %z' {files}").Result);
    }

    [AvaloniaFact] // a board whose kernel differs gets the carrier's kernel, reboots, and the setup goes on
    public async Task DifferingKernelIsCopiedAndTheBoardRebooted()
    {
        var linux = await RefreshAsync();
        // Overwriting /boot/uImage with text makes it differ from the carrier's kernel; after the
        // open, cmp exiting 0 means the carrier's kernel was copied over it.
        linux.SSHClient!.RunCommand("echo old > /boot/uImage");
        Assert.True((await OpenAsync(linux)).IsLRCSetupSuccessful);
        Assert.Equal(0, linux.SSHClient.RunCommand("cmp /boot/uImage /boot/zynq-common/uImage").ExitStatus);
    }

    [AvaloniaFact]
    public async Task DeviceTreeTabReadsEachTypeFromTheBoard_WriteStoresIt()
    {
        var (_, board) = await OpenFreshAsync();
        var tab = DtTab(board);
        Assert.Equal([DtDataType.String, DtDataType.Decimal, DtDataType.Hex, DtDataType.Boolean], board.LRCInfo.DTProperties.Select(p => p.PropertyType));
        // Sets reg to 1f as a hex value and removes vcm-output-enable directly on the board, so
        // the read below must pick up changes made outside the tab.
        await ShellAsync(board, "/root/eval/bin/set_dt_property.sh -t x adaq7769 reg 1f && /root/eval/bin/set_dt_property.sh -r adaq7769 adi,vcm-output-enable");

        Assert.Equal(TransactionOutcome.Success, (await Button(tab, "iioReadDtPropertiesButton").PressAsync()).Outcome);
        // The reg written as hex 1f reads back as 31, its decimal value, and the removed boolean
        // reads back as false.
        Assert.Equal(["adi,adaq7769-1", "10000000", "31", "false"], board.LRCInfo.DTProperties.Select(p => p.SoftwareValue));

        var frequency = DeviceTreePropertyExtensions.Find(board.LRCInfo.DTProperties, "spi-max-frequency");
        Assert.True(await frequency.TrySetDataAsync("20000000"));
        Assert.Equal(TransactionOutcome.Success, (await Button(tab, "iioWriteDtPropertiesButton").PressAsync()).Outcome);
        Assert.True(board.IsLRCSetupSuccessful);
        var node = "/sys/firmware/devicetree/base/axi/spi@e0007000/adaq7769";
        // Read from the live device tree: the new frequency and the unchanged reg;
        // vcm-output-enable stays off, as the script prints 0.
        Assert.Equal("20000000 1f", await ShellAsync(board, $"echo $(cat {node}/spi-max-frequency) $(cat {node}/reg)"));
        Assert.Equal("0", await ShellAsync(board, "/root/eval/bin/get_dt_property.sh adaq7769 adi,vcm-output-enable"));
        Assert.Equal("Error", await ShellAsync(board, "cat /no/such/file"));
    }

    [AvaloniaFact]
    public async Task PropertyNameTheValidatorRefusesFailsWithItsMessage()
    {
        var board = await OpenAsync(await RefreshAsync());
        // The semicolon in the property name makes the read fail, with the validator's message as
        // the stub's only exception.
        var bad = new DeviceTreeProperty("adaq7769", "reg;reboot", "Chip Select", null, DtDataType.Hex);
        var stub = new ReadDeviceTreePropertiesHandler { Context = board }.ExecuteAsync(new ReadDeviceTreePropertiesHandler.ReadDtPropertiesParameters([bad]));
        await stub;
        Assert.Equal(TransactionOutcome.Failure, stub.Outcome);
        Assert.StartsWith("Shell argument contains invalid or dangerous characters: 'reg;reboot'", Assert.Single(stub.Exceptions).Message);
    }

    [Theory]
    [InlineData("ValidateFilePath", " ", "File path cannot be null or empty.")]
    [InlineData("ValidateFilePath", "root/eval", "File path must be an absolute Linux path")]
    [InlineData("ValidateFilePath", "/root/eval;reboot", "File path contains invalid or dangerous characters")]
    [InlineData("ValidateShellArgument", "", "Shell argument cannot be null or empty.")]
    [InlineData("ValidateShellArgument", "a|reboot", "Shell argument contains invalid or dangerous characters")]
    [InlineData("ValidateFilePath", "/boot/zynq common/uImage", "File path contains invalid or dangerous characters")] // the shell would split it
    [InlineData("ValidateShellArgument", "$HOME", "Shell argument contains invalid or dangerous characters")] // the shell would expand it
    public void LinuxPathValidatorRefuses(string method, string value, string message)
    {
        var validate = Validator(method);
        // Invoke wraps whatever the method throws in TargetInvocationException, so the assertion
        // unwraps InnerException and requires an ArgumentException naming the parameter passed as
        // p.
        var e = Assert.IsAssignableFrom<ArgumentException>(Assert.Throws<TargetInvocationException>(() => validate.Invoke(null, [value, "p"])).InnerException);
        Assert.StartsWith(message, e.Message);
        Assert.Equal("p", e.ParamName);
    }

    [Fact]
    public void LinuxPathValidatorRefusesTooLongPathsAndNullLists_TakesPlainOnes()
    {
        // A slash plus 4096 letters is 4097 characters, one over the limit the message names.
        var e = Assert.Throws<TargetInvocationException>(() => Validator("ValidateFilePath").Invoke(null, ["/" + new string('a', 4096), "p"]));
        Assert.StartsWith("File path exceeds maximum length of 4096", e.InnerException!.Message);
        Assert.IsType<ArgumentNullException>(Assert.Throws<TargetInvocationException>(() => Validator("ValidateFilePaths").Invoke(null, [null, "p"])).InnerException);
        // These calls pass by returning without throwing: absolute paths, and a shell argument
        // with a comma and hyphens.
        Validator("ValidateFilePaths").Invoke(null, [new[] { "/root/eval/carriers/zynq_carrier/adaq776x/bit/system_top.bit.bin", "/boot/zynq-common/uImage" }, "p"]);
        Validator("ValidateShellArgument").Invoke(null, ["adi,vcm-output-enable", "p"]);
    }

    /// <summary>
    /// The validator type is internal to the assembly holding LRCResources, so it is looked up
    /// there by full name and its non-public static method is taken by name.
    /// </summary>
    private static MethodInfo Validator(string name) =>
        typeof(LRCResources).Assembly.GetType("DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux.LinuxPathValidator")!
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
}
