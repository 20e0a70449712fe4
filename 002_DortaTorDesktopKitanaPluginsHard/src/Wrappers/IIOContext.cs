/*
 * Wraps a library context for one URI. CreateAsync builds an instance through the private
 * constructor and connects it, and throws HardwareIIOException if connecting fails. Connecting
 * runs a CreateContextTransaction and then wraps each library device in an IIODevice that points
 * back to this context. TrySetURIAsync can reconnect later, first disposing the previous context
 * and devices. Members that go through the private Context property throw ObjectDisposedException
 * once Dispose has run.
 */
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using iio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;

/// <summary>
/// Wrapper for iiosharp Context class.
/// </summary>
public class IIOContext
    : IIOObject
{
    #region Public Enums

    /// <summary>
    /// The type of backend
    /// </summary>
    public enum Backend
    {
        USB,
        IP,
        Serial,
        Unknown
    }

    #endregion Public Enums

    #region Constructors

    /// <summary>
    /// Private, so callers must go through CreateAsync. Devices starts empty, so Dispose and
    /// reconnection can iterate it before any connection exists.
    /// </summary>
    private IIOContext()
    {
        Devices = [];
    }

    #endregion Constructors

    #region Public Properties

    /// <summary>
    /// The context's devices
    /// </summary>
    public IList<IIODevice> Devices { get; private set; }

    /// <summary>
    /// The context's URI
    /// </summary>
    public string Uri => this.uri;

    /// <summary>
    /// Xml, Name and Description read the field directly, so they skip the disposal check that
    /// Attributes gets through Context.
    /// </summary>
    public string Xml => this.context.xml;

    public string Name => this.context.name;

    public string Description => this.context.description;

    public Dictionary<string, string> Attributes => this.Context.attrs;

    public Backend ConnectionType
    {
        get
        {
            // Only the URI prefix is compared, ignoring case. "USB:1.2.3" gives USB, "ip:host"
            // gives IP, and the empty URI held before any successful connection gives Unknown.
            var uriScheme = this.Uri;

            if (uriScheme.StartsWith("usb", StringComparison.OrdinalIgnoreCase))
            {
                return Backend.USB;
            }
            if (uriScheme.StartsWith("ip", StringComparison.OrdinalIgnoreCase))
            {
                return Backend.IP;
            }
            if (uriScheme.StartsWith("serial", StringComparison.OrdinalIgnoreCase))
            {
                return Backend.Serial;
            }
            return Backend.Unknown;
        }
    }

    #endregion Public Properties

    #region Public Overrides

    public override bool IsDisposed => this.isDisposed;

    #endregion Public Overrides

    #region Private Properties

    private Context Context
    {
        get { this.ThrowIfDisposed(); return this.context; }
        set { this.ThrowIfDisposed(); this.context = value; }
    }

    #endregion Private Properties

    #region Public Functions

    public static async Task<IIOContext> CreateAsync(string uri)
    {
        var result = new IIOContext();
        if (!await result.TrySetURIAsync(uri))
        {
            throw new HardwareIIOException("Failed to create IIO context");
        }
        return result;
    }

    public override void Dispose()
    {
        if (this.isDisposed)
        {
            return;
        }
        // The context and devices are released before isDisposed is set. Once it is set, the
        // Context getter throws, and IIODevice.IsDisposed turns true as soon as this context
        // reports disposed, which would make each device's Dispose return early.
        this.Context?.Dispose();
        this.Devices?.ForEach(d => d.Dispose());
        this.isDisposed = true;
    }

    internal void SetTimeout(int timeoutMs)
    {
        this.ThrowIfDisposed();
        this.Context.timeout = timeoutMs;
    }

    internal void Ping()
    {
        try
        {
            this.Context.ping();
        }
        catch (IIOException ex)
        {
            throw new HardwareIIOException($"Ping to IIO Context at {this.Uri} failed!", ex);
        }
    }

    /// <summary>
    /// Returns false only for HardwareIIOException; any other exception, including
    /// ObjectDisposedException from the check here, reaches the caller. The uri field changes only
    /// after the new context and devices are in place.
    /// </summary>
    internal async Task<bool> TrySetURIAsync(string uri)
    {
        this.ThrowIfDisposed();
        try
        {
            this.Context?.Dispose();
            this.Devices?.ForEach(d => d.Dispose());
            this.Context = await CreateContextAsync(uri);
            this.Devices = [.. this.Context.devices.Select(d => new IIODevice(d, this))];
            this.uri = uri;
            return true;
        }
        catch (HardwareIIOException)
        {
            return false;
        }
    }

    private async Task<Context> CreateContextAsync(string uri)
    {
        this.ThrowIfDisposed();
        var transaction = new CreateContextTransaction();
        var stub = transaction.ExecuteAsync(new CreateContextTransaction.CreateContextParameters(uri));
        var context = await stub;
        // A successful outcome that comes with a null context still counts as a failure.
        if (stub.Outcome is not TransactionOutcome.Success || context is null)
        {
            throw new HardwareIIOException($"Failed to create IIO context: {stub.Exceptions.First()}");
        }
        return context;
    }

    #endregion Public Functions

    #region Private Fields

    private bool isDisposed;
    private Context context;
    private string uri = string.Empty;

    #endregion Private Fields
}
