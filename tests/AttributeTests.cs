/*
 * Drives an IIO device node end to end against the board that Rig.Board sets up. Opening the node
 * turns the device's attributes and each channel's attributes into parameters. The attributes
 * tab's Write, Read and Reset buttons then move values between those parameters and the board, and
 * the handshake and timeout handlers talk to the same context. TestAdaq picks its device by name
 * and marks one device attribute and one channel attribute read-only. TestMissingDevice and
 * NoContextController drive the cases where no device or no context is found, and each test calls
 * Rig.Board() before it opens a node.
 */
using System.Diagnostics;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;
using Xunit;

namespace Tests;

/// <summary>An ADAQ7769 device node with the attributes tab, the memory map and read-only ids.</summary>
[IIOLite("Attributes")]
[MemoryMap("ADAQ7769.space", typeof(IIORegisterController), "Memory Map")]
public class TestAdaq : IIODeviceNode, IReadOnlyAttributesProvider
{
    public override string Title { get; set; } = "ADAQ7769";
    /// <summary>
    /// The node finds its device on the context by this name; TestMissingDevice overrides it with a
    /// name the board does not have.
    /// </summary>
    public override string IIODeviceName => "adaq7769-1";
    /// <summary>
    /// Ids here are bare attribute names: channel attribute offset becomes the parameter
    /// voltage0.offset, which the first test sees with IsWriteEnabled false.
    /// </summary>
    public IEnumerable<string> ReadOnlyDeviceAttributeIds => ["filter_type"];
    public IEnumerable<string> ReadOnlyChannelAttributeIds => ["offset"];
}

/// <summary>
/// Keeps the tab, memory map and read-only ids of TestAdaq, so only the device lookup differs: the
/// context opens but Device stays null.
/// </summary>
public class TestMissingDevice : TestAdaq
{
    public override string IIODeviceName => "adaq7769-9";
}

/// <summary>
/// Overrides nothing; opened through it, the node ends with a null Context and no parameters or
/// channels.
/// </summary>
public class NoContextController : IIOController
{
}

public class AttributeTests
{
    [Fact]
    public async Task InitializationMakesParametersFromTheBoard()
    {
        Rig.Board();
        var node = await Rig.OpenAsync<TestAdaq>();

        // Device attributes come first in the board's order, then each channel's attributes,
        // prefixed with the channel name and a dot.
        Assert.Equal(["sampling_frequency", "power_mode", "filter_type", "direct_reg_access", "voltage0.scale", "voltage0.offset"],
            node.Parameters.Select(p => p.UniqueId));
        var rate = Rig.Attribute(node, "sampling_frequency");
        // Right after opening, the software and synced values both hold the board's 32000, so the
        // parameter is not dirty.
        Assert.Equal(("32000", "32000", false), (rate.SoftwareValue, rate.SyncedValue, rate.IsDirty));
        Assert.Equal(["low", "median", "fast"], Rig.Attribute(node, "power_mode").ItemsSource!.Select(i => i.RawValue));
        // The board's list of choices becomes ItemsSource, and a list-valued attribute is shown as
        // a MultiSelect widget.
        Assert.Equal(Widget.MultiSelect, Rig.Attribute(node, "power_mode").WidgetType);
        Assert.Equal([false, false, true], new[] { "filter_type", "voltage0.offset", "voltage0.scale" }.Select(id => Rig.Attribute(node, id).IsWriteEnabled));
        var source = node.Channels.Single();
        // The channel's SampleFrequencyHz matches the device's sampling_frequency; the write test
        // shows it following a change to 64000.
        Assert.Equal(("voltage0", 24, 32000.0), (source.Name, source.Resolution, source.SampleFrequencyHz));
        Assert.Equal(["voltage0.scale", "voltage0.offset"], source.Attributes.Select(a => a.UniqueId));

        // Initializing again rebuilds the parameters, and the tab rebuilds on the published event.
        var tab = Rig.Tab<IIOAttributesBentoBoxNode>(node);
        await node.InitializeNodeAsync();
        // Re-initializing replaces the parameter objects, so a reference kept from before no
        // longer belongs to the node.
        Assert.NotSame(rate, Rig.Attribute(node, "sampling_frequency"));
        Assert.Same(Rig.Attribute(node, "sampling_frequency"), tab.ParameterCollections[0].First());
        Assert.Single(tab.Toolbars);

        // A disposed tab no longer rebuilds on the event.
        tab.Dispose();
        await node.InitializeNodeAsync();
        Assert.Empty(tab.ParameterCollections);
    }

    [Fact] // the context is asked three times, then the node stays empty
    public async Task NoContextAfterTheRetriesLeavesTheNodeEmpty()
    {
        Rig.Board();
        var watch = Stopwatch.StartNew();
        var node = await Rig.OpenAsync<TestAdaq>(new NoContextController());
        // Only a lower bound is checked: the open must wait through its retries instead of failing
        // at once.
        Assert.True(watch.ElapsedMilliseconds >= 300);
        Assert.Null(node.Context);
        Assert.Empty(node.Parameters);
        Assert.Empty(node.Channels);
    }

    [Fact]
    public async Task MissingDeviceNameLeavesTheNodeEmpty()
    {
        Rig.Board();
        var node = await Rig.OpenAsync<TestMissingDevice>();
        // The context opens, so only the device lookup by name fails, and no parameters are built.
        Assert.NotNull(node.Context);
        Assert.Null(node.Device);
        Assert.Empty(node.Parameters);
    }

    [Fact]
    public async Task WriteSendsTheEditedAttributesToTheBoard()
    {
        Rig.Board();
        var node = await Rig.OpenAsync<TestAdaq>();
        var tab = Rig.Tab<IIOAttributesBentoBoxNode>(node);
        // One collection holds the device attributes, titled "Device " plus the device name; each
        // channel gets a collection of its own.
        Assert.Equal(["Device adaq7769-1", "voltage0"], tab.ParameterCollections.Select(c => c.Name));
        var rate = Rig.Attribute(node, "sampling_frequency");
        // Setting the value changes only the software side and marks it dirty; the board keeps
        // 32000 until Write sends it.
        Assert.True(await rate.TrySetDataAsync("64000"));
        Assert.True(rate.IsDirty);

        Assert.Equal(TransactionOutcome.Success, (await Rig.PressAsync(tab, "iioWriteAttributesButton")).Outcome);
        // Rig.Device() reads the board directly, so this proves the value reached the board and
        // not just the parameter.
        Assert.Equal("64000", Rig.Device().attrs["sampling_frequency"].read());
        Assert.False(rate.IsDirty);
        // The channel's frequency is updated after the write returns, so the loop polls for up to
        // 50 × 10 ms before asserting.
        for (var i = 0; i < 50 && node.Channels.Single().SampleFrequencyHz != 64000; i++) await Task.Delay(10);
        Assert.Equal(64000, node.Channels.Single().SampleFrequencyHz);
    }

    [Fact]
    public async Task ReadBringsABoardSideChange()
    {
        Rig.Board();
        var node = await Rig.OpenAsync<TestAdaq>();
        // These writes go to the board only; the node's parameters keep their old values until
        // Read.
        Rig.Device().attrs["power_mode"].write("low");
        Rig.Device().channels[0].attrs["offset"].write("5");
        Assert.Equal(TransactionOutcome.Success, (await Rig.PressAsync(Rig.Tab<IIOAttributesBentoBoxNode>(node), "iioReadAttributesButton")).Outcome);
        Assert.Equal(["low", "5"], new[] { "power_mode", "voltage0.offset" }.Select(id => Rig.Attribute(node, id).SoftwareValue));
    }

    [Fact]
    public async Task ResetWritesTheDefaultsBack()
    {
        Rig.Board();
        var node = await Rig.OpenAsync<TestAdaq>();
        var tab = Rig.Tab<IIOAttributesBentoBoxNode>(node);
        await Rig.Attribute(node, "sampling_frequency").TrySetDataAsync("8000");
        await Rig.Attribute(node, "power_mode").TrySetDataAsync("low");
        await Rig.PressAsync(tab, "iioWriteAttributesButton");
        Assert.Equal("low", Rig.Device().attrs["power_mode"].read());

        // Reset writes the board's defaults, 32000, fast and wideband, and also brings the
        // parameter's software value back to 32000.
        Assert.Equal(TransactionOutcome.Success, (await Rig.PressAsync(tab, "iioResetAttributesButton")).Outcome);
        var board = Rig.Device();
        Assert.Equal(["32000", "fast", "wideband"], new[] { "sampling_frequency", "power_mode", "filter_type" }.Select(a => board.attrs[a].read()));
        Assert.Equal("32000", Rig.Attribute(node, "sampling_frequency").SoftwareValue);
    }

    [Fact] // a write or read the board refuses is only logged: the write's value is kept, and a failed read returns it
    public async Task RefusedWriteAndReadAreOnlyLogged()
    {
        Rig.Board();
        var access = Rig.Attribute(await Rig.OpenAsync<TestAdaq>(), "direct_reg_access");
        // Written at DataLevel.Device; the board refuses the value and keeps 0x10, yet SyncedValue
        // records "no-address".
        await access.SetDataAsync(DataLevel.Device, "no-address");
        Assert.Equal(("0x10", "no-address"), (Rig.Device().attrs["direct_reg_access"].read(), access.SyncedValue));
        // The board now holds a third value, so getting "no-address" back shows the failed read
        // returned the kept value.
        Rig.Device().attrs["direct_reg_access"].write("0x99");
        Assert.Equal("no-address", await access.GetDataAsync(DataLevel.Hardware));
    }

    [Fact]
    public async Task HandshakeAnswersAndTimeoutApplies()
    {
        // The transform edits the board's XML so it answers after 30 ms; a 10 ms timeout then
        // makes the handshake fail, and 1 s lets it succeed again.
        Rig.Board(xml => xml.Replace("<emulation>", "<emulation response-ms=\"30\">"));
        var node = await Rig.OpenAsync<TestAdaq>();
        Assert.True(await new HandshakeHandler { Context = node }.ExecuteAsync(NoParameters.Default));

        var timeout = new SetTimeoutHandler { Context = node };
        Assert.Equal(TransactionOutcome.Success, await Outcome(timeout.ExecuteAsync(new(TimeSpan.FromMilliseconds(10)))));
        Assert.False(await new HandshakeHandler { Context = node }.ExecuteAsync(NoParameters.Default));
        await timeout.ExecuteAsync(new(TimeSpan.FromSeconds(1)));
        Assert.True(await new HandshakeHandler { Context = node }.ExecuteAsync(NoParameters.Default));
    }

    /// <summary>
    /// Awaits the stub first, because its Outcome is read only once the handler has finished.
    /// </summary>
    static async Task<TransactionOutcome> Outcome<T>(TransactionStub<T> stub)
    {
        await stub;
        return stub.Outcome;
    }
}
