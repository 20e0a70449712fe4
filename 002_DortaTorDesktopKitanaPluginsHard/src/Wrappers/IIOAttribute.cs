/*
 * Wraps one library attribute together with the object that owns it, exposing its name and file
 * name. Any failure of a read or write becomes a HardwareIIOException that carries the attribute
 * name, and for writes also the value.
 */
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;
using System;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;

/// <summary>
/// Wrapper for iiosharp Attr class.
/// </summary>
public class IIOAttribute
    : IIOObject
{
    private iio.Attr attr;

    /// <summary>
    /// Attributes are created by IIOChannel and IIODevice as they wrap their library objects.
    /// </summary>
    internal IIOAttribute(iio.Attr attr, IIOObject parent)
    {
        Parent = parent;
        this.attr = attr;
    }

    public IIOObject Parent { get; private set; }

    public string Name => attr.name;

    public string FileName => attr.filename;

    internal string Read()
    {
        try
        {
            // The library's string is returned as is, with no parsing.
            return attr.read();
        }
        catch (iio.IIOException ex)
        {
            throw new HardwareIIOException($"Failed to read attribute {this.Name}.", ex);
        }
        catch (Exception ex)
        {
            throw new HardwareIIOException($"Failed to read attribute {this.Name}.", ex);
        }
    }

    internal void Write(string value)
    {
        try
        {
            attr.write(value);
        }
        catch (iio.IIOException ex)
        {
            throw new HardwareIIOException($"Failed to write to attribute {this.Name}. Value: {value}.", ex);
        }
        catch (Exception ex)
        {
            throw new HardwareIIOException($"Failed to write to attribute {this.Name}. Value: {value}.", ex);
        }
    }
}
