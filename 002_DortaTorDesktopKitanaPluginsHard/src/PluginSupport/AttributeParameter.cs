/*
 * Exposes one IIO attribute as a string parameter that syncs with the device. At the Connected
 * level, a get reads the attribute through a read handler bound to the device node and stores the
 * result as the synced value, and a set writes through a matching write handler; other levels go
 * straight to the base parameter. Read and write failures are logged as warnings instead of
 * thrown, and the base call runs afterwards in every case.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

public class AttributeParameter : SyncableParameter<string>
{
    private ReadAttributeHandler reader;
    private WriteAttributeHandler writer;
    private IIOAttribute attribute;

    /// <summary>
    /// The parameter reads and writes the attribute through the given node's controller; it is
    /// keyed by the attribute's unique id and named after the attribute.
    /// </summary>
    public AttributeParameter(IIOAttribute attribute, IIODeviceNode node)
        : base(GetUniqueId(attribute), attribute.Name, string.Empty)
    {
        this.attribute = attribute;
        reader = new ReadAttributeHandler { Context = node };
        writer = new WriteAttributeHandler { Context = node };
    }

    protected override async Task<string> DoGetDataAsync(DataLevel level, CancellationToken cancellationToken = default)
    {
        if (level == DataLevel.Connected)
        {
            try
            {
                var read = reader.ExecuteAsync(new ReadAttributeHandler.ReadAttributeParameters(attribute));
                var value = await read;
                // The handler reports failure through Outcome rather than by throwing, so a
                // non-success outcome rethrows its first exception to reach the warning below, and
                // SyncedValue keeps its previous value.
                if (read.Outcome is not TransactionOutcome.Success) throw read.Exceptions.First();
                this.SyncedValue = value;
            }
            catch (Exception e)
            {
                this.Log().Warn($"Failed to read attribute {this.UniqueId}: {e.Message}");
            }
        }

        // Runs after a failed read as well, so the caller still gets whatever the base holds for
        // this level.
        return await base.DoGetDataAsync(level, cancellationToken).ConfigureAwait(false);
    }

    protected override async Task DoSetDataAsync(DataLevel level, string data, CancellationToken cancellationToken = default)
    {
        if(level == DataLevel.Connected)
        {
            try
            {
                await writer.ExecuteAsync(new WriteAttributeHandler.WriteAttributeParameters(attribute, data));
            }
            catch(Exception e)
            {
                this.Log().Warn($"Failed to write value \"{data}\" to attribute {this.UniqueId}: {e.Message}");
            }
        }
        // Runs even when the device write failed and was only logged.
        await base.DoSetDataAsync(level, data, cancellationToken).ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            // The attribute is owned by this parameter and disposed with it.
            attribute.Dispose();
        }

        base.Dispose(disposing);
    }

    private static string GetUniqueId(IIOAttribute attribute)
    {
        // Channel attributes are prefixed with the channel's GetName() result, so GetName()
        // "voltage0" with attribute "raw" gives "voltage0.raw"; any other attribute uses its bare
        // name.
        if(attribute.Parent is not IIOChannel channel)
        {
            return attribute.Name;
        }

        return channel.GetName() + "." + attribute.Name;
    }
}
