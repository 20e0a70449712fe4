// Stand-in for the Kitana host's parameter interfaces: only what the project calls.
using System.ComponentModel;
using DortaTor.Desktop.Kitana.Parameter.Items;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Parameter;

/// <summary>A named value shown by the host; raises PropertyChanged and <see cref="ValueChanged"/> when any of its values changes.</summary>
public interface IParameter : INotifyPropertyChanged, IDisposable
{
    /// <summary>Key of the parameter within its collection.</summary>
    string UniqueId { get; }
    string? DisplayName { get; }
    /// <summary>False: the user may not edit it (TrySetDataAsync refuses).</summary>
    bool IsWriteEnabled { get; set; }
    Widget WidgetType { get; set; }
    /// <summary>Fires (with this parameter) after its software or synced value changed.</summary>
    IObservable<IParameter> ValueChanged { get; }
}

public interface IParameter<T> : IParameter
{
    /// <summary>The value the user sees and edits.</summary>
    T SoftwareValue { get; }
    T DefaultValue { get; }
    IEnumerable<ParameterItem<T>>? ItemsSource { get; set; }
    /// <summary>A user edit: sets the software value unless the parameter is not write enabled; true when set.</summary>
    Task<bool> TrySetDataAsync(T value);
}

public interface ISyncableParameter : IParameter
{
    /// <summary>The software value differs from the value last synced with the device.</summary>
    bool IsDirty { get; }
    /// <summary>Sends the software value to the device (DataLevel.Device).</summary>
    Task SyncAsync(CancellationToken cancellationToken = default);
}

public interface ISyncableParameter<T> : ISyncableParameter, IParameter<T>
{
    T SyncedValue { get; }
    Task<T> GetDataAsync(DataLevel level = DataLevel.Model, CancellationToken cancellationToken = default);
    Task SetDataAsync(DataLevel level, T data, CancellationToken cancellationToken = default);
}

public static class ParameterExtensions
{
    /// <summary>A user edit through the untyped interface: false when the parameter does not hold a T.</summary>
    public static Task<bool> TrySetDataAsync<T>(this IParameter parameter, T value) =>
        parameter is IParameter<T> typed ? typed.TrySetDataAsync(value) : Task.FromResult(false);
}
