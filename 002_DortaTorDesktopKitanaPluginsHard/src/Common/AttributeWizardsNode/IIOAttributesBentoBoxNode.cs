/*
 * Builds the Attributes view for an IIO device. It creates one parameter collection for the
 * device's own attributes, followed by one collection per channel. It also adds a left-side
 * toolbar whose Read, Write and Reset buttons each run a transaction over those same collections.
 * InitializeNodeAsync clears previous parameters and toolbars through ResetNodeAsync before
 * rebuilding, so it can run again when the parent device node reports initialization.
 */
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Toolbar;
using DortaTor.Desktop.Kitana.Plugin.Common.Configuration;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.UI.Extensions;
using System.Reactive.Disposables;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

public class IIOAttributesBentoBoxNode : IIOBentoBoxNodeBase
{
    public override async Task InitializeNodeAsync()
    {
        // Reset the node upon initialization.
        await this.ResetNodeAsync();

        // The device group comes first and the channel groups follow in enumeration order. For
        // example, a device with two channels gives three collections, and that order is used both
        // when they are added to the node and when they are passed to every button.
        List<IParameterCollection> collections = [];

        // Create a grouping of device attributes.
        ObservableParameterCollection deviceAttributesCollection = new($"Device {this.IIONodeParent.Device?.Name}");
        foreach (AttributeParameter attribute in IIONodeParent.DeviceAttributes)
        {
            deviceAttributesCollection.Add(attribute);
        }

        collections.Add(deviceAttributesCollection);

        // Create a group of parameters for each channel
        foreach (IIODataSource channel in IIONodeParent.Channels)
        {
            var channelAttributesCollection = new ObservableParameterCollection(channel.Name);
            foreach (AttributeParameter attribute in channel.Attributes)
            {
                channelAttributesCollection.Add(attribute);
            }

            collections.Add(channelAttributesCollection);
        }

        // Add the collections.
        this.AddParameterCollections([.. collections]);

        // Add standard buttons.
        var toolbar = new ParameterToolbar("Attributes", ToolbarPosition.Left);

        // The spread gives each button its own array, but all three arrays hold the same
        // collection objects that the node displays.
        toolbar.Add(ButtonParameter.Create(
            "iioReadAttributesButton",
            "Read",
            new ReadAttributeCollectionsTransaction(),
            new AttributeCollectionParameters([.. collections])
            ));

        toolbar.Add(ButtonParameter.Create(
            "iioWriteAttributesButton",
            "Write",
            new WriteAttributeCollectionsTransaction(),
            new AttributeCollectionParameters([.. collections])
            ));
        
        toolbar.Add(ButtonParameter.Create(
            "iioResetAttributesButton",
            "Reset",
            new ResetAttributeCollectionsTransaction(),
            new AttributeCollectionParameters([.. collections])
            ));
        
        this.AddToolbar(toolbar);

        // Base initialization runs last, after the parameters and the toolbar are already in
        // place.
        await base.InitializeNodeAsync();
    }

    protected override Task ResetNodeAsync()
    {
        this.Clear();
        this.ClearToolbars();
        return Task.CompletedTask;
    }

    protected override void DoDispose()
    {
        // Clearing happens before the base class disposes its own resources.
        this.Clear();
        base.DoDispose();
    }

    public override string Title { get; set; } = "Attributes";
}
