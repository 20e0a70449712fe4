/*
 * Writes a value to a register of an IIO device. After the controller type and device checks, it
 * calls WriteRegister synchronously with the address and value as given. It returns a completed
 * task carrying Nothing.Default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    public class WriteRegisterHandler : ProtocolHandler<WriteRegisterHandler.WriteRegisterParameters, Nothing>
    {
        /// <summary>
        /// Address and Value are both uint and reach the device unchanged; no range check or mask
        /// is applied here.
        /// </summary>
        public record WriteRegisterParameters(IIODevice Device, uint Address, uint Value) : ITransactionParameters;

        protected override Task<Nothing> InvokeProtocolAsync(WriteRegisterParameters parameters, CancellationToken cancellation)
        {
            if (Controller is not IIOController)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }

            if (parameters.Device is null)
            {
                throw new NullReferenceException("Device to read from cannot be null!");
            }

            // An exception from WriteRegister propagates to the caller directly instead of through
            // a faulted task.
            parameters.Device.WriteRegister(parameters.Address, parameters.Value);
            return Task.FromResult(Nothing.Default);
        }
    }
}
