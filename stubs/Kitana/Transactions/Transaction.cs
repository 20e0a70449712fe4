// Stand-in for the Kitana host's transactions: units of work run through ExecuteAsync, reporting through a stub.
using Splat;

namespace DortaTor.Desktop.Kitana.Transactions;

/// <summary>Marks the parameters record of a transaction.</summary>
public interface ITransactionParameters
{
}

/// <summary>The parameters of a transaction that takes none.</summary>
public sealed record NoParameters : ITransactionParameters
{
    public static NoParameters Default { get; } = new();
}

/// <summary>The result of a transaction that returns nothing.</summary>
public sealed class Nothing
{
    public static Nothing Default { get; } = new();
    private Nothing() { }
}

/// <summary>A transaction run with untyped parameters (e.g. a tile action's).</summary>
public interface ITransaction
{
    TransactionStub Execute(ITransactionParameters? parameters);
}

/// <summary>A transaction that acts on a node of the tree.</summary>
public interface IContextTransaction
{
    Plugin.Interfaces.IObjectNode? Context { get; set; }
}

/// <summary>
/// Every transaction: <see cref="ExecuteAsync"/> runs it and returns at once a stub that completes when it ends.
/// An exception ends it with Outcome Failure. On success onCommit is called with the result before the stub completes.
/// </summary>
public abstract class TransactionCore<TParameters, TResult> : ITransaction, IEnableLogger, IDisposable
{
    protected abstract Task<TResult> RunAsync(TParameters parameters, CancellationToken cancellation);

    public TransactionStub<TResult> ExecuteAsync(TParameters parameters, Action<TResult>? onCommit = null, CancellationToken ct = default) =>
        new(async stub =>
        {
            try
            {
                var result = await RunAsync(parameters, ct).ConfigureAwait(false);
                onCommit?.Invoke(result);
                stub.Complete(TransactionOutcome.Success);
                return result;
            }
            catch (Exception e)
            {
                this.Log().Warn(e, $"Transaction {GetType().Name} failed.");
                stub.Complete(TransactionOutcome.Failure, e);
            }
            return default;
        });

    TransactionStub ITransaction.Execute(ITransactionParameters? parameters) =>
        ExecuteAsync((TParameters)(object)(parameters ?? NoParameters.Default));

    public void Dispose()
    {
    }
}

public abstract class Transaction<TParameters, TResult> : TransactionCore<TParameters, TResult>
{
    protected abstract Task<TResult> DoTransactionAsync(TParameters parameters, CancellationToken cancellation);
    protected sealed override Task<TResult> RunAsync(TParameters parameters, CancellationToken cancellation) =>
        DoTransactionAsync(parameters, cancellation);
}

public abstract class TransactionWithResult<TResult> : TransactionCore<NoParameters, TResult>
{
    protected abstract Task<TResult> DoTransactionAsync(CancellationToken cancellation);
    protected sealed override Task<TResult> RunAsync(NoParameters parameters, CancellationToken cancellation) =>
        DoTransactionAsync(cancellation);
}

public abstract class Transaction : TransactionCore<NoParameters, Nothing>
{
    protected abstract Task DoTransactionAsync(CancellationToken cancellation);
    protected sealed override async Task<Nothing> RunAsync(NoParameters parameters, CancellationToken cancellation)
    {
        await DoTransactionAsync(cancellation);
        return Nothing.Default;
    }
}

public abstract class TransactionWithParameters<TParameters> : TransactionCore<TParameters, Nothing>
{
    protected abstract Task DoTransactionWithParametersAsync(TParameters parameters, CancellationToken cancellation);
    protected sealed override async Task<Nothing> RunAsync(TParameters parameters, CancellationToken cancellation)
    {
        await DoTransactionWithParametersAsync(parameters, cancellation);
        return Nothing.Default;
    }
}
