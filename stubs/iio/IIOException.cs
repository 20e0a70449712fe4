// Stand-in for libiio's C# bindings and the boards behind them: the error every failing call throws.
namespace iio;

/// <summary>
/// A failed call on a context, device, channel, attribute or buffer, with the error code of the
/// failure (e.g. <see cref="NotSupported"/> for a board that cannot be pinged).
/// </summary>
public class IIOException : Exception
{
    internal const int NoDevice = 19;
    internal const int InvalidArgument = 22;
    internal const int TimedOut = 110;
    /// <summary>The code the callers read as "not supported" (a ping the board does not answer).</summary>
    internal const int NotSupported = 129;

    public IIOException(string message, int errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public int ErrorCode { get; }
}
