/*
 * Sets the timeout on the IIO controller's context from a TimeSpan parameter. The TimeSpan is
 * converted to whole milliseconds before the context call, and the call completes synchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    public class SetTimeoutHandler : ProtocolHandler<SetTimeoutHandler.SetTimeoutParameters, Nothing>
    {
        public record SetTimeoutParameters : ITransactionParameters
        {
            public SetTimeoutParameters(TimeSpan timeout)
            {
                Timeout = timeout;
            }

            [TransactionParameter]
            public TimeSpan Timeout { get; init; }
        }

        protected override Task<Nothing> InvokeProtocolAsync(SetTimeoutParameters parameters, CancellationToken cancellation)
        {
            if (Controller is not IIOController controller)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }
            // Convert.ToInt32 rounds TotalMilliseconds to the nearest integer, with halves going
            // to the even neighbour, so 1.5 s gives 1500 and 2.5 ms gives 2. A span longer than
            // int.MaxValue milliseconds, about 24.8 days, throws OverflowException.
            int milliseconds = Convert.ToInt32(parameters.Timeout.TotalMilliseconds);
            controller.Context.SetTimeout(milliseconds);
            return Task.FromResult(Nothing.Default);
        }
    }
}
