// Stand-in for the Kitana host's parameter base class: a software value with change notification.
using System.Reactive.Subjects;
using DortaTor.Desktop.Kitana.Parameter.Items;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;
using ReactiveUI;

namespace DortaTor.Desktop.Kitana.Parameter;

public abstract class ParameterBase<T> : ReactiveObject, IParameter<T>, IConfigurable<T>
{
    private readonly Subject<IParameter> changed = new();
    private T softwareValue;
    private bool isWriteEnabled = true;
    private Widget widgetType;
    private IEnumerable<ParameterItem<T>>? itemsSource;

    protected ParameterBase(string uniqueId, string? displayName, T value, T defaultValue, Widget widget = Widget.Default)
    {
        UniqueId = uniqueId;
        DisplayName = displayName ?? uniqueId;
        softwareValue = value;
        DefaultValue = defaultValue;
        widgetType = widget;
    }

    public string UniqueId { get; }
    public string? DisplayName { get; }
    public T DefaultValue { get; set; }

    public T SoftwareValue
    {
        get => softwareValue;
        set
        {
            if (EqualityComparer<T>.Default.Equals(softwareValue, value)) return;
            this.RaiseAndSetIfChanged(ref softwareValue, value);
            OnValueChanged();
        }
    }

    public bool IsWriteEnabled { get => isWriteEnabled; set => this.RaiseAndSetIfChanged(ref isWriteEnabled, value); }
    public Widget WidgetType { get => widgetType; set => this.RaiseAndSetIfChanged(ref widgetType, value); }
    public IEnumerable<ParameterItem<T>>? ItemsSource { get => itemsSource; set => this.RaiseAndSetIfChanged(ref itemsSource, value); }

    public IObservable<IParameter> ValueChanged => changed;
    T IConfigurable<T>.Value => SoftwareValue;

    public virtual Task<bool> TrySetDataAsync(T value)
    {
        if (!IsWriteEnabled) return Task.FromResult(false);
        SoftwareValue = value;
        return Task.FromResult(true);
    }

    /// <summary>Called after the software (or, in derived classes, synced) value changed.</summary>
    protected virtual void OnValueChanged() => changed.OnNext(this);

    protected virtual void Dispose(bool disposing)
    {
        if (disposing) changed.OnCompleted();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
