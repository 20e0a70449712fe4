// Stand-in for the Kitana host's transaction stubs: the awaitable handle a running transaction returns.
using System.Runtime.CompilerServices;

namespace DortaTor.Desktop.Kitana.Transactions;

public enum TransactionOutcome
{
    Pending,
    Success,
    Failure,
}

/// <summary>
/// Awaiting a stub never throws: a failed transaction ends with Outcome Failure, its exceptions in
/// <see cref="Exceptions"/> and the default result.
/// </summary>
public class TransactionStub
{
    private readonly List<Exception> exceptions = new();

    protected TransactionStub()
    {
    }

    public TransactionOutcome Outcome { get; private set; }
    public IReadOnlyList<Exception> Exceptions => exceptions;
    public Task Completion { get; protected set; } = Task.CompletedTask;

    public TaskAwaiter GetAwaiter() => Completion.GetAwaiter();

    internal void Complete(TransactionOutcome outcome, Exception? exception = null)
    {
        if (exception is AggregateException aggregate) exceptions.AddRange(aggregate.InnerExceptions);
        else if (exception != null) exceptions.Add(exception);
        Outcome = outcome;
    }
}

public class TransactionStub<TResult> : TransactionStub
{
    private readonly Task<TResult?> task;

    internal TransactionStub(Func<TransactionStub<TResult>, Task<TResult?>> run)
    {
        task = run(this);
        Completion = task;
    }

    /// <summary>The transaction's result; default until it succeeded.</summary>
    public TResult? Result => task.IsCompletedSuccessfully ? task.Result : default;

    public new TaskAwaiter<TResult?> GetAwaiter() => task.GetAwaiter();
}
