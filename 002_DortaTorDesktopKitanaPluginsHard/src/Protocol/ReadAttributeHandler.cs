/*
 * Reads the current value of one IIO attribute and returns it as the transaction's string result.
 * The read runs synchronously inside InvokeProtocolAsync, and the result is wrapped in a completed
 * task.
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

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol
{
    /// <summary>
    /// Registers the handler as the tool iio_read_attribute and marks it read-only and idempotent.
    /// </summary>
    [Transaction(true, null, "Reads an IIO attribute", true, ToolName = "iio_read_attribute", ToolTitle = "Read IIO Attribute", ToolDescription = "Read the current value of an IIO device attribute.", IsReadOnly = true, IsIdempotent = true)]
    public class ReadAttributeHandler : ProtocolHandler<ReadAttributeHandler.ReadAttributeParameters, string>
    {
        public record ReadAttributeParameters(IIOAttribute attribute) : ITransactionParameters;

        protected override Task<string> InvokeProtocolAsync(ReadAttributeParameters parameters, CancellationToken cancellation)
        {
            // Only the controller's type is checked here; the read itself goes through the
            // attribute object, not through the controller.
            if (Controller is not IIOController)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }

            if (parameters.attribute is null)
            {
                throw new NullReferenceException("Attribute to read cannot be null!");
            }

            // Read runs on the calling thread, and Task.FromResult wraps its value in an already
            // completed task. Because the method is not async, an exception from Read reaches the
            // caller directly instead of through a faulted task.
            var value = parameters.attribute.Read();
            return Task.FromResult(value);
        }
    }
}
