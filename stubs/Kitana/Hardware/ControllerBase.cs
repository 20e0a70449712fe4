// Stand-in for the Kitana host's controller base and its lock: one controller per attached board.
using DortaTor.Desktop.Kitana.EvalSystem;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;

namespace DortaTor.Desktop.Kitana.Hardware;

public abstract class ControllerBase : IController
{
    public string Name { get; protected set; } = string.Empty;
    public abstract string? HardwareId { get; }
    public EvalSystemInfo? SystemInfo { get; protected set; }
    public abstract ISystemBuilder? SystemBuilder { get; }
    public virtual ControllerAttachmentState AttachmentState => ControllerAttachmentState.Missing;
    /// <summary>Held while an operation needs the board to itself.</summary>
    public LockHandler LockHandler { get; } = new();

    /// <summary>Finds what board is attached and sets <see cref="SystemInfo"/>; false when it cannot.</summary>
    public abstract Task<bool> TryBuildSystemInfoAsync();
}

/// <summary>An exclusive lock on a controller.</summary>
public sealed class LockHandler : IDisposable
{
    private readonly SemaphoreSlim semaphore = new(1, 1);

    public bool IsLocked => semaphore.CurrentCount == 0;

    public Task<bool> TryLockAsync(TimeSpan timeout) => semaphore.WaitAsync(timeout);

    /// <summary>Releases the lock if it is held; false when it was not.</summary>
    public bool TryUnlock()
    {
        if (!IsLocked) return false;
        semaphore.Release();
        return true;
    }

    public void Dispose() => semaphore.Dispose();
}
