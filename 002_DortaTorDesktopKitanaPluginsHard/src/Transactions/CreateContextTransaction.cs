/*
 * Exposes creation of an IIO Context as a named transaction and tool. The URI parameter is checked
 * for a value and passed unchanged to the iio Context constructor, and the new context is
 * returned.
 */
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using iio;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

[TransactionAttribute(true, "CreateContext", "Create a new IIO Context", true,
    ToolName = "iio_create_context",
    ToolTitle = "Create IIO Context",
    ToolDescription = "Create a new IIO context connection from a URI (e.g., 'ip:192.168.1.100' or 'usb:').")]
internal class CreateContextTransaction : Transaction<CreateContextTransaction.CreateContextParameters, Context>
{
    protected override Task<Context> DoTransactionAsync(CreateContextParameters parameters,
        CancellationToken cancellation)
    {
        parameters.URI.AssertNotNullOrEmpty(nameof(parameters.URI),
            "Creating an IIO Context requires a Uri!");
        // The constructor runs synchronously on the caller's thread; Task.FromResult only wraps
        // the finished object, and the cancellation token is not consulted.
        return Task.FromResult(new Context(parameters.URI));
    }

    internal record CreateContextParameters : ITransactionParameters
    {
        public CreateContextParameters(string uri)
        {
            URI = uri;
        }

        [TransactionParameter]
        public string URI { get; init; }
    }
}
