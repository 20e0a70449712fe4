/*
 * Gives raw register read and write access to the parent IIO device through two hex fields, one
 * for the address and one for the value. The toolbar's Read and Write buttons run register
 * transactions against that device. The transactions get lambdas rather than fixed numbers, so
 * each click uses whatever address and value are in the fields at that moment. Each initialization
 * first clears the earlier collections and toolbars, then rebuilds them.
 */
using System.Numerics;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Toolbar;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Kitana.UI.Extensions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

// ReSharper disable RedundantTypeArgumentsOfMethod

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

public class IIORegisterAccessBentoBoxNode : IIOBentoBoxNodeBase
{
    /// <summary>
    /// Null until InitializeNodeAsync runs; the button lambdas read these fields at click time, not
    /// at construction.
    /// </summary>
    private VirtualParameter<uint>? addressParameter;
    private VirtualParameter<uint>? valueParameter;

    public override async Task InitializeNodeAsync()
    {
        await ResetNodeAsync();

        // Any IIONode is accepted here; the node throws only when the parent is missing or has no
        // IIONode.
        var iioDeviceParent = this.GetParentOfType<IIODefaultObjectNode>()?.IIONode
                              ?? throw new InvalidOperationException(
                                  $"{nameof(IIORegisterAccessBentoBoxNode)} requires an {nameof(IIODefaultObjectNode)} parent with an {nameof(IIODeviceNode)}");

        addressParameter = new VirtualParameter<uint>("register_address", "Address", 0x0, 0x0,
            widget: Widget.HexNumeric);

        valueParameter = new VirtualParameter<uint>("register_value", "Value", 0x0, 0x0,
            widget: Widget.HexNumeric);

        var registerParameterCollection = new ParameterCollection("Register Access");
        registerParameterCollection.AddRange([addressParameter, valueParameter]);
        AddParameterCollections(registerParameterCollection);

        // The read transaction reports its result through TrySetDataAsync on the value field, so a
        // read puts the register contents into the same field that Write later sends.
        var readButton = ButtonParameter.Create<uint>("iioReadRegisterButton", "Read",
            new ReadRegisterTransaction(
                iioDeviceParent,
                () => addressParameter.SoftwareValue,
                v => valueParameter.TrySetDataAsync(v)));

        var writeButton = ButtonParameter.Create<bool>("iioWriteRegisterButton", "Write",
            new WriteRegisterTransaction(
                iioDeviceParent,
                () => addressParameter.SoftwareValue,
                () => valueParameter.SoftwareValue));

        var toolbar = new ParameterToolbar("Register Access", ToolbarPosition.Top)
        {
            readButton,
            writeButton
        };
        this.AddToolbar(toolbar);

        await base.InitializeNodeAsync();
    }

    protected override void DoDispose()
    {
        Clear();
        this.ClearToolbars();
        base.DoDispose();
    }

    protected override Task ResetNodeAsync()
    {
        Clear();
        this.ClearToolbars();

        return Task.CompletedTask;
    }

    public override string Title { get; set; } = "Direct Register Access";
}
