/*
 * Returns an IIO context either by rebuilding it or by reading it from the controller. With
 * RecreateContext set, it needs an IIOController and asks it to set a new context from the current
 * context's Uri. It reports success with the new context, or false with null. Otherwise it asks
 * the controller for IControllerInfoProvider<IIOContext> and returns its Info, and a controller
 * lacking that interface causes a HardwareIIOException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    public class GetIIOContextHandler : ProtocolHandler<GetIIOContextHandler.GetContextParameters, GetIIOContextHandler.GetContextResult>
    {
        protected override async Task<GetContextResult> InvokeProtocolAsync(GetContextParameters parameters, CancellationToken cancellation)
        {
            if (parameters.RecreateContext)
            {

                if(Controller is not IIOController iioController)
                {
                    throw new InvalidCastException($"Controller {Controller.GetType()} is not an IIOController.");
                }

                // The URI comes from the existing context, so iioController.Context must already
                // be set.
                bool succeeded = await iioController.TrySetContextAsync(iioController.Context.Uri);
                // Context is read after the await, so on success the result holds whatever
                // TrySetContextAsync left in place.
                return new(succeeded, succeeded ? iioController.Context : null);
            }

            // This path works for any controller that exposes the interface, and it always reports
            // Success as true.
            if(Controller.TryGetInterface(out IControllerInfoProvider<IIOContext> iioContextProvider))
            {
                return new(true, iioContextProvider.Info);
            }

            throw new Exceptions.HardwareIIOException($"Could not get IIO context. {Controller.GetType()} does not implement {typeof(IControllerInfoProvider<IIOContext>)}");
        }

        public record GetContextParameters(bool RecreateContext = false) : ITransactionParameters;
        public record GetContextResult(bool Success, IIOContext Context);
    }
}
