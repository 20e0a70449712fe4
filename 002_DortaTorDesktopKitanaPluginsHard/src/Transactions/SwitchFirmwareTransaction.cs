using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Firmware;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// Loads the selected firmware file onto the tiny board behind the context node; true when the
/// controller reports the board back on the new firmware. A failed load fails the transaction with
/// the load's exception.
/// </summary>
public class SwitchFirmwareTransaction : TransactionWithResult<bool>, IContextTransaction
{
    public required IObjectNode Context { get; set; }

    /// <summary>
    /// Read when the transaction runs, so the file chosen at that moment is loaded.
    /// </summary>
    public required Func<string> FirmwareFileSelector { get; set; }

    protected override async Task<bool> DoTransactionAsync(CancellationToken cancellation)
    {
        var load = new FirmwareLoadHandler { Context = Context }
            .ExecuteAsync(new FirmwareLoadHandler.FirmwareLoadParameters(FirmwareFileSelector()));
        var loaded = await load;
        if (load.Outcome is not TransactionOutcome.Success) throw load.Exceptions.First();
        return loaded;
    }
}
