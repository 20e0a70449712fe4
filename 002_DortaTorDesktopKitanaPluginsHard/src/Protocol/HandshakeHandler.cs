/*
 * Checks the link to an IIO controller by reading one attribute: the first attribute of the first
 * device in the context that has any. A read that returns yields true, and any exception from the
 * read is logged and yields false. If no device has attributes, the handshake is skipped and
 * reports true. A controller that is not an IIOController throws InvalidCastException instead of
 * returning false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Engines;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using iio;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    public class HandshakeHandler : ProtocolHandler<NoParameters, bool>
    {
        protected override Task<bool> InvokeProtocolAsync(NoParameters parameters, CancellationToken cancellation)
        {
            // This check sits outside the try block, so a wrong controller type is thrown rather
            // than turned into false.
            if (Controller is not IIOController iioController)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }

            // foundDevice is null only when no device has attributes, so the null check on
            // attribute covers both cases.
            IIODevice? foundDevice = iioController.Context.Devices.FirstOrDefault(d => d.Attributes.Any());
            IIOAttribute? attribute = foundDevice?.Attributes.FirstOrDefault();
            if (attribute == null)
            {
                LogHost.Log(this).Info("No attributes found on device. Skipping handshake.");
                return Task.FromResult(true);
            }

            try
            {

                // The value read is discarded; only whether the read throws matters.
                attribute.Read();
                return Task.FromResult(true);
            }
            catch (Exception exc)
            {
                LogHost.Log(this).Error(exc, "Failed to read attribute. HandshakeHandler failed!.");
                return Task.FromResult(false);
            }
        }
    }
}
