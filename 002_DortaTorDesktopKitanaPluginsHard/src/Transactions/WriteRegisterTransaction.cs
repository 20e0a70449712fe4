/*
 * Writes one register on an IIO device node through WriteRegisterHandler. The address and value
 * come from functions called when the transaction runs, so they reflect state at that moment. The
 * node also serves as the transaction's Context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

internal class WriteRegisterTransaction : TransactionWithResult<bool>, IContextTransaction
{
    private IIODeviceNode? node;
    private Func<uint>? getValue;
    private Func<uint>? getAddress;
    public IObjectNode? Context { get; set; }

    /// <summary>
    /// Writes getValue() to the register at getAddress() of the node's device.
    /// </summary>
    internal WriteRegisterTransaction(IIODeviceNode node, Func<uint> getAddress, Func<uint> getValue)
    {
        this.node = node;
        this.getAddress = getAddress;
        this.getValue = getValue;
        Context = node;
    }

    protected override async Task<bool> DoTransactionAsync(CancellationToken cancellation)
    {
        // With no device the result is false and nothing is written; true only means the handler
        // call returned without throwing.
        if (node.Device == null)
        {
            return false;
        }

        // getAddress is called before getValue, because C# evaluates arguments left to right.
        await new WriteRegisterHandler { Context = node }.ExecuteAsync(
            new WriteRegisterHandler.WriteRegisterParameters(node.Device, getAddress(), getValue()));

        return true;
    }
}
