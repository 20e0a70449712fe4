/*
 * Reads a register from an IIO device at an address chosen by the caller and returns its value as
 * a uint. After confirming that the controller is an IIOController and the device is present, it
 * calls the device's ReadRegister synchronously and wraps the result in a completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.UI;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using Avalonia.Controls.Templates;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    public class ReadRegisterHandler : ProtocolHandler<ReadRegisterHandler.ReadRegisterParameters, uint>
    {
        /// <summary>
        /// Address is passed to the device unchanged; this handler applies no range or alignment
        /// check.
        /// </summary>
        public record ReadRegisterParameters(IIODevice Device, uint Address) : ITransactionParameters;

        protected override Task<uint> InvokeProtocolAsync(ReadRegisterParameters parameters, CancellationToken cancellation)
        {
            if (Controller is not IIOController)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }

            if (parameters.Device is null)
            {
                throw new NullReferenceException("Device to read from cannot be null!");
            }

            // An error from ReadRegister leaves InvokeProtocolAsync synchronously, because the
            // method is not async.
            var value = parameters.Device.ReadRegister(parameters.Address);
            return Task.FromResult(value);
        }
    }
}
