/*
 * Builds the system configuration panel of a tiny device node. It has an optional firmware
 * selector with an Apply Firmware button, one parameter column per system config group, and an
 * Apply Configuration button. An observer watches the parameters of every group. A change disables
 * it, syncs the changed parameter and calls ReBuildIIONodeAsync, the same step both apply buttons
 * are given. One collection is laid out in one column and any other count, zero included, in two;
 * for example, the firmware selector plus three groups makes four collections in two columns.
 */
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Binding;
using DortaTor.Desktop.Kitana.Parameter.Items;
using DortaTor.Desktop.Kitana.Parameter.Toolbar;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Kitana.UI.Extensions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

public class IIOSystemConfigBentoBoxNode : IIOBentoBoxNodeBase
{
    private ParameterObserver? systemConfigParameterObserver;

    public override async Task InitializeNodeAsync()
    {
        await ResetNodeAsync();

        var tinyNode = this.GetParentOfType<IIODefaultObjectNode>()?.IIONode as IIOTinyDeviceNode
                       ?? throw new InvalidOperationException(
                           $"{nameof(IIOSystemConfigBentoBoxNode)} requires an {nameof(IIOTinyDeviceNode)}");
        List<ParameterCollection> columnParameterCollections = new();

        // The firmware part appears only when the node also implements IFirmwareResourceProvider.
        // The first lookup entry's RawValue is the initial choice, and an empty lookup makes First
        // throw.
        if (tinyNode is IFirmwareResourceProvider firmwareResourceProvider)
        {
            var firmwareList = firmwareResourceProvider.GetFirmwareFileLookup();
            var modeSelector = new VirtualParameter<string>("firmware-file-select", firmwareList.First().RawValue)
                {
                    ItemsSource = firmwareList,
                };
            var modeSelectorCollection = new ParameterCollection("Mode Selector") { modeSelector };
            columnParameterCollections.Add(modeSelectorCollection);


            var applyFirmwareToolbar = new ParameterToolbar("Firmware", ToolbarPosition.Top)
            {
                ButtonParameter.Create<bool>("applyFirmwareButton", "Apply Firmware",
                    new SwitchFirmwareTransaction
                    {
                        Context = tinyNode,
                        FirmwareFileSelector = () => modeSelector.SoftwareValue,
                    }, ReBuildIIONodeAsync)
            };
            this.AddToolbar(applyFirmwareToolbar);
        }

        // Group columns and the Apply Configuration button need both a non-empty lookup and an
        // apply-reconfigure parameter; if either is missing, neither is added.
        if (tinyNode.SystemConfigParameterLookup.Any() &&
            tinyNode.SystemConfigApplyReconfigureParameter != null)
        {
            var parameterLookup = tinyNode.SystemConfigParameterLookup;
            var systemConfigurationParameters =
                parameterLookup
                    .SelectMany(p => 
                        BuildAttributeParameters(tinyNode, p.Value))
                    .ToList();
            
            // Add an observer so we can catch changes to parameters that may modify other parameters
            // when this happens, we need to stop observing the parameters, sync the parameters, then start observing again
            systemConfigParameterObserver?.Dispose();
            // The observer covers the parameters of all groups flattened into one list; for
            // example, groups A with x and y and B with z give x, y and z.
            systemConfigParameterObserver =
                new ParameterObserver(OnSystemConfigParameterChangedAsync, systemConfigurationParameters.ToArray());
            systemConfigParameterObserver.Enable(false);
            
            // Each lookup key becomes a column titled by that key, holding the node parameters
            // found for its names in lookup order.
            foreach (var pLookup in parameterLookup)
            {
                var collection = new ParameterCollection(pLookup.Key);
                
                foreach (var attributes in BuildAttributeParameters(tinyNode, pLookup.Value))
                {
                    collection.Add(attributes);
                }

                columnParameterCollections.Add(collection);
            }

            var applyConfigToolbar = new ParameterToolbar("System Config", ToolbarPosition.Bottom)
            {
                ButtonParameter.Create<Nothing>("applySystemConfigButton", "Apply Configuration",
                    new ApplySystemConfigTransaction
                    {
                        Context = tinyNode
                    }, ReBuildIIONodeAsync)
            };
            this.AddToolbar(applyConfigToolbar);
        }
        
        // Two columns for now- but is dynamic
        ColumnCount = columnParameterCollections.Count switch
        {
            1 => 1,
            2 => 2,
            _ => 2
        };
        
        // Add our collections to the node
        AddParameterCollections(columnParameterCollections.ToArray());
        await base.InitializeNodeAsync();
    }

    protected override void DoDispose()
    {
        systemConfigParameterObserver?.Dispose();
        Clear();
        base.DoDispose();
    }

    protected override Task ResetNodeAsync()
    {
        Clear();
        this.ClearToolbars();

        return Task.CompletedTask;
    }

    private async Task OnSystemConfigParameterChangedAsync(IParameter sender)
    {
        // Observing stops before the sync, so that parameter changes caused by the sync itself do
        // not call this handler again.
        systemConfigParameterObserver?.Disable();

        if (sender is ISyncableParameter syncable)
        {
            await syncable.SyncAsync();
        }

        await ReBuildIIONodeAsync();
    }

    private async Task ReBuildIIONodeAsync()
    {
        // Returns quietly when the parent is gone or its IIONode is not an IIOTinyDeviceNode.
        if (this.GetParentOfType<IIODefaultObjectNode>()?.IIONode is not IIOTinyDeviceNode tinyDevice)
        {
            return;
        }

        await tinyDevice.UpdateSystemConfigParametersAsync();
    }

    public override string Title { get; set; } = "System Configuration";

    /// <summary>
    /// Names with no matching parameter in tinyNode.Parameters are dropped, so the keys x and
    /// missing yield only x. The null-forgiving operator only hides the nullable element type left
    /// after the Where filter.
    /// </summary>
    private static IEnumerable<IParameter> BuildAttributeParameters(IIOTinyDeviceNode tinyNode, IList<string> keys)
    {
        return keys.Select(k
                => tinyNode.Parameters.TryGetParameter(k, out var p)
                    ? p
                    : null)
            .Where(p => p is not null)!;
    }
    
}
