using System;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;

/// <summary>
/// A failure of the IIO hardware or its bindings. When the cause is an error of the bindings, its
/// code is carried in ErrorCode (for example 129: the board does not support a ping).
/// </summary>
public class HardwareIIOException : Exception
{
    public HardwareIIOException(string message) : base(message)
    {
    }

    public HardwareIIOException(string message, Exception inner) : base(message, inner)
    {
        ErrorCode = (inner as iio.IIOException)?.ErrorCode ?? 0;
    }

    /// <summary>
    /// The bindings' error code, or 0 when the cause was not an error of the bindings.
    /// </summary>
    public int ErrorCode { get; }
}
