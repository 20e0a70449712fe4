// Stand-in for the Kitana host's protocol handlers: the transactions that talk to the board through the node's controller.
using DortaTor.Desktop.Kitana.Hardware.Transactions;

namespace DortaTor.Desktop.Kitana.Hardware.Protocol;

public abstract class ProtocolHandler<TParameters, TResult> : ControllerAwareTransaction<TParameters, TResult>
{
    protected abstract Task<TResult> InvokeProtocolAsync(TParameters parameters, CancellationToken cancellation);

    protected sealed override Task<TResult> DoTransactionAsync(TParameters parameters, CancellationToken cancellation) =>
        InvokeProtocolAsync(parameters, cancellation);
}
