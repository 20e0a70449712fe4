/*
 * Releases the buffer held by an IIO device by calling its DisposeBuffer and completes
 * synchronously with Nothing.Default. DataCaptureHandler runs it after a capture.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using Splat;
using DortaTor.Desktop.Kitana.Hardware.Protocol;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    /// <summary>
    /// The transaction is named "dispose_buffer" and marked not cancellable, and the cancellation
    /// token is not used.
    /// </summary>
    [Transaction("dispose_buffer", cancellable: false)]
    public class DisposeBufferHandler : ProtocolHandler<DisposeBufferHandler.DisposeBufferParameters, Nothing>
    {
        protected override Task<Nothing> InvokeProtocolAsync(DisposeBufferParameters parameters, CancellationToken cancellation)
        {
            parameters.Device.DisposeBuffer();
            return Task.FromResult(Nothing.Default);
        }

        public record DisposeBufferParameters(IIODevice Device) : ITransactionParameters;
    }
}
