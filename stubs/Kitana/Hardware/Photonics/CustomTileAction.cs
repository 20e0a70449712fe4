// Stand-in for the Kitana host's controller tile actions: extra buttons on a controller's tile, each running a transaction.
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Hardware.Photonics.Controller;

public class CustomTileAction
{
    public string DisplayText { get; init; } = string.Empty;
    public ITransaction? ClickTransaction { get; init; }
    public ITransactionParameters? Parameters { get; init; }

    /// <summary>Runs the action's transaction with its parameters.</summary>
    public async Task<TransactionStub> ClickAsync()
    {
        var stub = (ClickTransaction ?? throw new InvalidOperationException($"Tile action {DisplayText} has no transaction."))
            .Execute(Parameters);
        await stub;
        return stub;
    }
}

public interface IProvidesCustomTileActions
{
    IEnumerable<CustomTileAction> CustomTileActions { get; }
}
