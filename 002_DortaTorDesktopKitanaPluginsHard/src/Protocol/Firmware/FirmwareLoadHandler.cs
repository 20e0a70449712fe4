/*
 * Transaction handler that loads a firmware file onto a device through a TinyIIOController. It
 * checks the controller type and that the path names an existing file before handing the path to
 * the controller, whose boolean result becomes the transaction result.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Firmware;

public class FirmwareLoadHandler : ProtocolHandler<FirmwareLoadHandler.FirmwareLoadParameters, bool>
{
    protected override async Task<bool> InvokeProtocolAsync(FirmwareLoadParameters parameters, CancellationToken cancellation)
    {
        TinyIIOController? controller = Controller as TinyIIOController;
        if (controller is null)
        {
            // A controller of any other type fails the transaction with an exception naming its
            // actual type.
            throw new InvalidCastException($"Controller is not a TinyIIOController. Provided {Controller.GetType()}");
        }

        // Null, empty or whitespace paths and paths to missing files are rejected before the
        // controller is used.
        if (string.IsNullOrWhiteSpace(parameters.FirmwareFilePath) || !File.Exists(parameters.FirmwareFilePath))
        {
            throw new ArgumentException("Firmware file path is invalid or does not exist.", nameof(parameters.FirmwareFilePath));
        }

        return await controller.TryLoadFirmwareAsync(parameters.FirmwareFilePath);
    }

    public record FirmwareLoadParameters(string FirmwareFilePath) : ITransactionParameters;
}
