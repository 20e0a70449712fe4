using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Transactions;
using iio;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// Scans the chosen backends and returns the URI of every IIO context found, e.g. "ip:127.0.0.1".
/// </summary>
internal class SearchForContextsTransaction : Transaction<SearchForContextsTransaction.SearchParameters, IEnumerable<string>>
{
    protected override Task<IEnumerable<string>> DoTransactionAsync(SearchParameters parameters,
        CancellationToken cancellation)
    {
        // For example Usb and Ip give the backends "usb,ip".
        var backends = new[] { (parameters.Usb, "usb"), (parameters.Ip, "ip"), (parameters.Serial, "serial") }
            .Where(b => b.Item1)
            .Select(b => b.Item2);

        using var scan = new ScanContext(string.Join(",", backends));
        return Task.FromResult<IEnumerable<string>>(scan.results.Keys.ToList());
    }

    internal record SearchParameters(bool Usb, bool Ip, bool Serial) : ITransactionParameters;
}
