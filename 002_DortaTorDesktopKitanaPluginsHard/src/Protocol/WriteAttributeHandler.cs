/*
 * Writes a string value to one IIO attribute. The controller must be an IIOController and the
 * attribute must be non-null. The value is passed to the attribute's Write unchanged, and the
 * handler returns only Nothing.Default.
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
    /// <summary>
    /// Registers the handler as the tool iio_write_attribute; it is marked idempotent but, unlike
    /// the read handler, not read-only.
    /// </summary>
    [Transaction(true, null, "Writes an IIO attribute", true, ToolName = "iio_write_attribute", ToolTitle = "Write IIO Attribute", ToolDescription = "Write a value to an IIO device attribute.", IsIdempotent = true)]
    public class WriteAttributeHandler : ProtocolHandler<WriteAttributeHandler.WriteAttributeParameters, Nothing>
    {
        /// <summary>
        /// value is not checked here, so a null or empty string goes straight to Write.
        /// </summary>
        public record WriteAttributeParameters(IIOAttribute attribute, string value) : ITransactionParameters;

        protected override Task<Nothing> InvokeProtocolAsync(WriteAttributeParameters parameters, CancellationToken cancellation)
        {
            if (Controller is not IIOController)
            {
                throw new InvalidCastException($"Controller is not an IIOController. Provided {Controller.GetType()}");
            }

            if (parameters.attribute is null)
            {
                throw new NullReferenceException("Attribute to write to cannot be null!");
            }

            // Write runs synchronously, so the returned task is already complete when the caller
            // receives it.
            parameters.attribute.Write(parameters.value);
            return Task.FromResult(Nothing.Default);
        }
    }
}
