/*
 * Reads one register from an IIO device node through ReadRegisterHandler and passes the value to
 * an async callback from the caller before returning it. The address comes from a function called
 * when the transaction runs, not when it is built. The node also serves as the transaction's
 * Context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

internal class ReadRegisterTransaction : TransactionWithResult<uint>, IContextTransaction
{
    private Func<uint, Task>? onReadRegister;
    private IIODeviceNode? node;
    private Func<uint>? getAddress;

    public IObjectNode? Context { get; set; }

    /// <summary>
    /// Reads the register at getAddress() from the node's device and hands the value to
    /// onReadRegister.
    /// </summary>
    internal ReadRegisterTransaction(IIODeviceNode node, Func<uint> getAddress, Func<uint, Task> onReadRegister)
    {
        this.node = node;
        this.getAddress = getAddress;
        this.onReadRegister = onReadRegister;
        Context = node;
    }

    protected override async Task<uint> DoTransactionAsync(CancellationToken cancellation)
    {
        // With no device the result is 0 and the callback is not called.
        if (node.Device == null)
        {
            return 0;
        }

        var value = await new ReadRegisterHandler { Context = node }.ExecuteAsync(
            new ReadRegisterHandler.ReadRegisterParameters(node.Device, getAddress()));

        // The callback finishes before the value is returned.
        await onReadRegister(value);

        return value;
    }
}
