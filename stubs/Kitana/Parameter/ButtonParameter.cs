// Stand-in for the Kitana host's ButtonParameter: a button that runs a transaction when pressed.
using System.ComponentModel;
using System.Reactive.Linq;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Parameter;

public class ButtonParameter : IParameter
{
    private readonly Func<Task<TransactionStub>> press;

    private ButtonParameter(string uniqueId, string displayName, Func<Task<TransactionStub>> press)
    {
        UniqueId = uniqueId;
        DisplayName = displayName;
        this.press = press;
    }

    public string UniqueId { get; }
    public string? DisplayName { get; }
    public bool IsWriteEnabled { get; set; } = true;
    public Widget WidgetType { get; set; }
    public IObservable<IParameter> ValueChanged => Observable.Never<IParameter>();
    public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }

    /// <summary>Runs the button's transaction; when it succeeded, then runs the button's follow-up. Returns the stub.</summary>
    public Task<TransactionStub> PressAsync() => press();

    /// <summary>A button running a transaction that takes no parameters.</summary>
    public static ButtonParameter Create<TResult>(string uniqueId, string displayName,
        TransactionCore<NoParameters, TResult> transaction, Func<Task>? onCompleted = null) =>
        Create(uniqueId, displayName, transaction, NoParameters.Default, onCompleted);

    /// <summary>A button running a transaction with the given parameters.</summary>
    public static ButtonParameter Create<TParameters, TResult>(string uniqueId, string displayName,
        TransactionCore<TParameters, TResult> transaction, TParameters parameters, Func<Task>? onCompleted = null) =>
        new(uniqueId, displayName, async () =>
        {
            var stub = transaction.ExecuteAsync(parameters);
            await stub;
            if (stub.Outcome == TransactionOutcome.Success && onCompleted != null)
            {
                await onCompleted();
            }
            return stub;
        });

    public void Dispose()
    {
    }
}
