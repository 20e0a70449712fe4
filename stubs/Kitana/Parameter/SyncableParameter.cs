// Stand-in for the Kitana host's SyncableParameter and its data levels: a software value kept in step with a device.
//
// A SyncableParameter holds two values: SoftwareValue (what the user sees and edits) and SyncedValue (what the
// device is known to hold). IsDirty = SoftwareValue differs from SyncedValue. What each DataLevel means:
//   Model     the software value.                  Get: SoftwareValue.  Set: SoftwareValue.
//   Cache     the last value synced with the device, without reaching it.  Get/Set: SyncedValue.
//   Settings  a value known to be on the device, obtained outside the parameter (e.g. the device-tree read
//             handler): Set writes SoftwareValue and SyncedValue (not dirty). Get: SoftwareValue.
//   File      a value loaded into software (e.g. the read transaction copies the device value here).
//             Get/Set: SoftwareValue.
//   System    the system's value (reset sets DefaultValue here; the write transaction then sends the dirty ones).
//             Get/Set: SoftwareValue.
//   Device    the device: routed down to Connected.
//   Hardware  the device hardware: routed down to Connected.
//   Connected where a derived parameter reaches the board (its DoGetDataAsync/DoSetDataAsync override). The base
//             part: Get returns SyncedValue (which the override refreshes); Set stores the value as both
//             SyncedValue and SoftwareValue.
// So new parameters are read at Hardware (board read) and copied to Cache and Model; the read transaction gets
// Device and sets File; the write transaction sets Device with the software value (board write, then clean).
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;
using ReactiveUI;

namespace DortaTor.Desktop.Kitana.Parameter;

public enum DataLevel
{
    Model,
    Cache,
    Settings,
    File,
    System,
    Device,
    Hardware,
    Connected,
}

public class SyncableParameter<T> : ParameterBase<T>, ISyncableParameter<T>
{
    private T syncedValue;

    public SyncableParameter(string uniqueId, string? displayName, T defaultValue, Widget widget = Widget.Default)
        : base(uniqueId, displayName, defaultValue, defaultValue, widget)
    {
        syncedValue = defaultValue;
    }

    public T SyncedValue
    {
        get => syncedValue;
        protected set
        {
            if (EqualityComparer<T>.Default.Equals(syncedValue, value)) return;
            this.RaiseAndSetIfChanged(ref syncedValue, value);
            OnValueChanged();
        }
    }

    public bool IsDirty => !EqualityComparer<T>.Default.Equals(SoftwareValue, SyncedValue);

    protected override void OnValueChanged()
    {
        this.RaisePropertyChanged(nameof(IsDirty));
        base.OnValueChanged();
    }

    public Task<T> GetDataAsync(DataLevel level = DataLevel.Model, CancellationToken cancellationToken = default) =>
        DoGetDataAsync(level, cancellationToken);

    public Task SetDataAsync(DataLevel level, T data, CancellationToken cancellationToken = default) =>
        DoSetDataAsync(level, data, cancellationToken);

    public Task SyncAsync(CancellationToken cancellationToken = default) =>
        SetDataAsync(DataLevel.Device, SoftwareValue, cancellationToken);

    protected virtual Task<T> DoGetDataAsync(DataLevel level, CancellationToken cancellationToken = default) => level switch
    {
        DataLevel.Device or DataLevel.Hardware => DoGetDataAsync(DataLevel.Connected, cancellationToken),
        DataLevel.Cache or DataLevel.Connected => Task.FromResult(SyncedValue),
        _ => Task.FromResult(SoftwareValue),
    };

    protected virtual Task DoSetDataAsync(DataLevel level, T data, CancellationToken cancellationToken = default)
    {
        switch (level)
        {
            case DataLevel.Device or DataLevel.Hardware:
                return DoSetDataAsync(DataLevel.Connected, data, cancellationToken);
            case DataLevel.Cache:
                SyncedValue = data;
                break;
            case DataLevel.Settings or DataLevel.Connected:
                SyncedValue = data;
                SoftwareValue = data;
                break;
            default:
                SoftwareValue = data;
                break;
        }
        return Task.CompletedTask;
    }
}
