/*
 * Base for IIO bento box nodes that rebuild themselves when their parent device node announces
 * that it has initialized. DoLoadAsync stores the nearest IIODeviceNode ancestor and then
 * subscribes to that event. The handler calls ResetNodeAsync and then InitializeNodeAsync, and the
 * subscription is released on disposal.
 */
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.Configuration;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using Splat;
using System.Reactive.Disposables;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

public abstract class IIOBentoBoxNodeBase : BentoBoxNode
{
    private readonly CompositeDisposable disposables = [];
    /// <summary>
    /// Resolved from the Splat locator when the node is constructed, not at load time.
    /// </summary>
    private readonly IEventAggregator eventAggregator = Locator.Current.GetServiceOrThrow<IEventAggregator>();

    /// <summary>
    /// Null until DoLoadAsync has run.
    /// </summary>
    protected IIODeviceNode IIONodeParent { get; set; }

    protected override Task DoLoadAsync()
    {
        this.IIONodeParent = this.GetParentOfType<IIODeviceNode>()
            ?? throw new InvalidOperationException($"{nameof(IIOAttributesBentoBoxNode)} requires an {nameof(IIODeviceNode)}");

        // Subscribe to the IIONodeInitialized event so we can update our node accordingly.
        this.eventAggregator.Subscribe<IIONodeInitializedEventArgs>(OnIIONodeInitialized).DisposeWith(this.disposables);

        return base.DoLoadAsync();
    }

    protected virtual async Task OnIIONodeInitialized(IIONodeInitializedEventArgs args)
    {
        // Only respond to messages from our parent.
        if (args.Sender != this.IIONodeParent)
        {
            return;
        }

        await this.ResetNodeAsync();
        await this.InitializeNodeAsync();
    }

    protected abstract Task ResetNodeAsync();

    protected override void DoDispose()
    {
        this.disposables.Dispose();
        base.DoDispose();
    }
}
