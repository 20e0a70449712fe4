/*
 * Checks register access on a fresh copy of the ADAQ7769 board file: the register tab and the
 * memory map write and read through the opened node, while Rig.Device opens a second context on
 * the same URI to reach the board directly.
 */
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Transactions;
using Xunit;

namespace Tests;

public class RegisterTests
{
    /// <summary>
    /// Both register fields are uint virtual parameters; the cast throws if another kind of
    /// parameter carries the id.
    /// </summary>
    static VirtualParameter<uint> Field(IIORegisterAccessBentoBoxNode tab, string id) =>
        (VirtualParameter<uint>)tab.ParameterCollections.SelectMany(c => c).Single(p => p.UniqueId == id);

    [Fact]
    public async Task RegisterTabWritesAndReadsByAddress()
    {
        Rig.Board();
        var tab = Rig.Tab<IIORegisterAccessBentoBoxNode>(await Rig.OpenAsync<TestAdaq>());
        await Field(tab, "register_address").TrySetDataAsync(0x0A);
        await Field(tab, "register_value").TrySetDataAsync(0x5A);
        Assert.Equal(TransactionOutcome.Success, (await Rig.PressAsync(tab, "iioWriteRegisterButton")).Outcome);
        Assert.Equal(0x5Au, Rig.Device().reg_read(0x0A));

        Rig.Device().reg_write(0x0A, 0x33);
        var read = await Rig.PressAsync(tab, "iioReadRegisterButton");
        // The press returns the plain TransactionStub, so it is cast to TransactionStub<uint> to
        // get the value read.
        Assert.Equal((TransactionOutcome.Success, 0x33u), (read.Outcome, ((TransactionStub<uint>)read).Result));
        Assert.Equal(0x33u, Field(tab, "register_value").SoftwareValue);
    }

    [Fact]
    public async Task MemoryMapReadsAndWritesTheBoardsRegisters()
    {
        Rig.Board();
        var map = (await Rig.OpenAsync<TestAdaq>()).Children.OfType<MemoryMapNode>().Single();
        Assert.Equal(["INTERFACE_CONFIG_A", "INTERFACE_CONFIG_B", "DEVICE_CONFIG", "CHIP_TYPE", "PRODUCT_ID_L", "PRODUCT_ID_H", "SCRATCH_PAD", "REG_14", "REG_15"],
            map.Registers.Select(r => r.Name));
        Assert.Equal([0x10, 0, 0, 0x07, 0x69, 0x77, 0, 0x45, 0x04], await map.Controller!.ReadRegistersAsync([.. map.Registers]));

        // SCRATCH_PAD sits at address 0x0A, so the write shows up in a direct read there.
        await map.Controller.WriteRegistersAsync([map.Registers.Single(r => r.Name == "SCRATCH_PAD")], [0x21]);
        Assert.Equal(0x21u, Rig.Device().reg_read(0x0A));
    }
}
