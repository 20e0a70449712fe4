// Stand-in for libiio's C# bindings and the boards behind them: a scan for the contexts the emulated
// boards in IIO_BOARDS answer.
namespace iio;

public class ScanContext : IDisposable
{
    /// <summary>Scans the given backends, e.g. "usb,ip".</summary>
    public ScanContext(string backends)
    {
        var schemes = backends.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var board in Board.All())
        {
            foreach (var uri in board.Uris().Where(u => schemes.Contains(u.Split(':')[0], StringComparer.OrdinalIgnoreCase)))
            {
                results.TryAdd(uri, board.Description);
            }
        }
    }

    /// <summary>The URI of each context found, with its board's description.</summary>
    public Dictionary<string, string> results { get; } = new();

    public void Dispose()
    {
    }
}
