/*
 * Builds a panel that shows an LRC device node's device tree properties in one grid, with Read and
 * Write buttons for them. Initialization clears earlier content and finds the parent LRC node. If
 * that node's setup failed, it stops early. Otherwise the same dtProperties collection goes to the
 * grid and to both handlers. One read then runs right away so the grid opens with values from the
 * device.
 */
using DortaTor.Desktop.Kitana.Core.Transactions.IntermediaryReturns;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Toolbar;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Linux;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Kitana.UI.Extensions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

public class IIODeviceTreePropertiesBentoBoxNode : IIOBentoBoxNodeBase
{
    public override async Task InitializeNodeAsync()
    {
        // Clearing first means a repeated InitializeNodeAsync rebuilds the panel instead of adding
        // a second grid and toolbar.
        await ResetNodeAsync();

        // Throws when there is no IIODefaultObjectNode ancestor or when its IIONode is not an
        // IIOLRCDeviceNode; a plain device node is not accepted here.
        var iioLRCNodeParent = this.GetParentOfType<IIODefaultObjectNode>()?.IIONode as IIOLRCDeviceNode
                               ?? throw new InvalidOperationException(
                                   $"{nameof(IIODeviceTreePropertiesBentoBoxNode)} requires an {nameof(IIOLRCDeviceNode)}");

        // If LRC setup failed there are no properties to show, so only the base initialize runs and
        // the panel stays empty.
        if (!iioLRCNodeParent.IsLRCSetupSuccessful)
        {
            await base.InitializeNodeAsync();
            return;
        }

        var dtProperties = iioLRCNodeParent.LRCInfo.DTProperties;

        var devicePropertiesDataGridParameterCollection = new ParameterCollection("Device Tree Properties");
        devicePropertiesDataGridParameterCollection.AddRange(dtProperties);
        AddParameterCollections(devicePropertiesDataGridParameterCollection);

        ColumnCount = 1;
        RowCount = 1;

        var readButtonParameter =
            ButtonParameter.Create<ReadDeviceTreePropertiesHandler.ReadDtPropertiesParameters, Nothing>(
                "iioReadDtPropertiesButton", "Read Properties",
                new ReadDeviceTreePropertiesHandler { Context = iioLRCNodeParent },
                new ReadDeviceTreePropertiesHandler.ReadDtPropertiesParameters(dtProperties));

        // Only the write button also gets ReloadLRCNodeAsync, so writing can lead to the parent
        // LRC node being re-initialized; reading has no such step.
        var writeButtonParameter =
            ButtonParameter.Create<WriteDeviceTreePropertiesHandler.WriteDtPropertiesParameters, Nothing>(
                "iioWriteDtPropertiesButton", "Write Properties",
                new WriteDeviceTreePropertiesHandler { Context = iioLRCNodeParent },
                new WriteDeviceTreePropertiesHandler.WriteDtPropertiesParameters(dtProperties),
                ReloadLRCNodeAsync);

        var toolbar = new ParameterToolbar("Device Tree", ToolbarPosition.Top)
        {
            readButtonParameter,
            writeButtonParameter
        };
        this.AddToolbar(toolbar);

        // The handler's result is discarded; the read runs only for its effect, before base
        // initialization completes the node.
        var _ = await new ReadDeviceTreePropertiesHandler { Context = iioLRCNodeParent }
            .ExecuteAsync(new ReadDeviceTreePropertiesHandler.ReadDtPropertiesParameters(dtProperties));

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

    private async Task ReloadLRCNodeAsync()
    {
        var lrcNode = this.GetParentOfType<IIODefaultObjectNode>()?.IIONode as IIOLRCDeviceNode;
        if (lrcNode?.LRCSetupParameters != null)
        {
            // ForceReloadOverlay is true only for this one InitializeNodeAsync call and is set
            // back to false afterwards, so later initializations of the LRC node do not force an
            // overlay reload. Nothing happens when the node or its setup parameters are missing.
            lrcNode.LRCSetupParameters = lrcNode.LRCSetupParameters with { ForceReloadOverlay = true };
            await lrcNode.InitializeNodeAsync();
            lrcNode.LRCSetupParameters = lrcNode.LRCSetupParameters with { ForceReloadOverlay = false };
        }
    }

    public override string Title { get; set; } = "Device Tree Properties";
}
