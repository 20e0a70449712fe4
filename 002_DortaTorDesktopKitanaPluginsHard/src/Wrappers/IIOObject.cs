/*
 * Base for the IIO wrappers: Dispose only sets IsDisposed, and subclasses override both to add
 * their own cleanup and disposal state.
 */
using System;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;

public abstract class IIOObject : IDisposable
{
    public virtual bool IsDisposed { get; protected set; }

    public virtual void Dispose()
    {
        this.IsDisposed = true;
    }

    protected void ThrowIfDisposed()
    {
        if (this.IsDisposed)
        {
            throw new ObjectDisposedException(this.GetType().Name);
        }
    }
}
