/*
 * Triggers a device reconfiguration for the IIO device node reached from the transaction's
 * Context, then waits for the device to settle. The node is either the Context itself or a parent
 * of type IIOTinyDeviceNode. The step throws InvalidOperationException when no such node exists,
 * when its system config lookup is empty, or when it has no apply-reconfigure parameter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

public class ApplySystemConfigTransaction : Transaction, IContextTransaction
{
    private const int DeviceReconfigureDelayMs = 1500; // Time to allow device to reconfigure after applying settings
    
    public required IObjectNode Context { get; set; }

    protected override async Task DoTransactionAsync(CancellationToken cancellation)
    {
        if (Context == null)
        {
            throw new InvalidOperationException("Context is not set for the transaction.");
        }
        
        var iio = Context as IIOTinyDeviceNode ?? Context.GetParentOfType<IIOTinyDeviceNode>() ??
            throw new InvalidOperationException("Provided transaction Context does not implement IIOTinyDeviceNode or have a parent of IIOTinyDeviceNode");
        
        if (!iio.SystemConfigParameterLookup.AnyOrDefault())
        {
            throw new InvalidOperationException($"SystemConfig wasn't initialized for the provided IIO node! {iio.Title}");
        }

        var controlApplyAttribute = iio.SystemConfigApplyReconfigureParameter;
        if (controlApplyAttribute == null)
        {
            throw new InvalidOperationException("Could not find Apply Settings attribute with ID reconfigure_system");
        }

        // Pushes the parameter's current software value to the device level; this write is passed
        // CancellationToken.None, so only the delay that follows observes the cancellation token.
        await controlApplyAttribute.SetDataAsync(Parameter.DataLevel.Device,
            controlApplyAttribute.SoftwareValue, CancellationToken.None);
        await Task.Delay(DeviceReconfigureDelayMs, cancellation);
    }
}
