/*
 * Reads one block of raw sample bytes from an IIO device. It picks the device channels whose
 * indexes are listed in the parameters and enables them in a fresh channel mask, first disabling
 * the other channels if that is allowed. It then derives a per-channel sample count, builds and
 * dequeues a buffer, and copies the current block into a byte array. Errors from libiio are
 * rethrown as HardwareIIOException. When DisposeBufferAfterCapture is set (the default), a
 * DisposeBufferHandler sharing this handler's Context runs in the finally block, whether the read
 * succeeded or threw.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Requests;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using iio;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    [Transaction]
    public class DataCaptureHandler : ProtocolHandler<DataCaptureHandler.ReadBufferParameters, byte[]>
    {
        protected override async Task<byte[]> InvokeProtocolAsync(ReadBufferParameters parameters, CancellationToken cancellation)
        {
            // This checks only for zero values and a missing device. Negative sizes get through.
            ValidateParameters(parameters);

            IIODevice device = parameters.Device;
            // The filter walks the device's channels, so indexes that match no channel are dropped
            // and a repeated index still selects its channel once.
            IIOChannel[] activechannels = device.Channels.Where(c => parameters.EnabledchannelIndexes.Contains(c.Index)).ToArray();
            if (activechannels.Length == 0)
            {
                throw new ArgumentException("No enabled channel matches a channel of the device!");
            }

            ChannelsMask mask = device.CreateChannelsMask();

            // With CanDisableChannels false, channels outside the selection keep their current
            // state in the mask.
            if (parameters.CanDisableChannels)
            {
                // Except removes the selected channels, so none of them are disabled here before
                // being enabled.
                device.Channels.Except(activechannels).ForEach(c => c.Disable(mask));
                activechannels.ForEach(c => c.Enable(mask));
            }
            else
            {
                activechannels.ForEach(c => c.Enable(mask));
            }

            try
            {
                // Only the selected channels are counted, even when others were left in their
                // current state.
                int numChannels = activechannels.Length;
                // Integer division floors at each step. With 4096 bytes, 2 bytes per sample and 3
                // channels: 4096/2 = 2048, then 2048/3 = 682 samples.
                int numSamples = parameters.CaptureSizeBytes / parameters.BytesPerSample / numChannels;
                // The array is sized by the requested byte count, not by numSamples.
                byte[] bytes = new byte[parameters.CaptureSizeBytes];
                device.BuildBufferAndDequeue(numSamples);
                device.CurrentBlock.read(bytes);
                return bytes;
            }
            catch (IIOException iexc)
            {
                throw new HardwareIIOException("Failed to run data capture.", iexc);
            }
            finally
            {
                // Disposal is awaited inside finally, so an exception thrown by it replaces any
                // exception from the try block.
                if (parameters.DisposeBufferAfterCapture)
                {
                    // new(device) builds a DisposeBufferParameters, and the new handler is given
                    // this handler's Context.
                    await new DisposeBufferHandler() {Context = this.Context}.ExecuteAsync(new(device));
                }
            }
        }

        private void ValidateParameters(ReadBufferParameters parameters)
        {
            // The controller type is checked before any parameter, so a wrong controller is
            // reported first.
            if (Controller is not IIOController)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }

            if(parameters.Device == null)
            {
                throw new NullReferenceException("Device to read from cannot be null!");
            }

            if(parameters.CaptureSizeBytes == 0)
            {
                throw new ArgumentException("Capture size cannot be zero!");
            }

            if(parameters.BytesPerSample == 0)
            {
                throw new ArgumentException("Bytes per channel cannot be zero!");
            }
        }

        /// <summary>
        /// DisposeBufferAfterCapture defaults to true and CanDisableChannels to false.
        /// </summary>
        public record ReadBufferParameters(IIODevice Device, int[] EnabledchannelIndexes, int CaptureSizeBytes, int BytesPerSample, bool UseCircularBuffer, bool DisposeBufferAfterCapture = true, bool CanDisableChannels = false) : ITransactionParameters;
    }
}
