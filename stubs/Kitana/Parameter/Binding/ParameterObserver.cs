// Stand-in for the Kitana host's parameter observers: run a callback when an observed parameter changes.
using Splat;

namespace DortaTor.Desktop.Kitana.Parameter.Binding;

/// <summary>
/// Calls the callback with the parameter whenever one of the parameters' values changes (IParameter.ValueChanged).
/// Enabled from construction; Disable stops the calls, Enable(true) resumes them and calls back at once for each
/// parameter, Enable(false) resumes them only.
/// </summary>
public class ParameterObserver : IDisposable, IEnableLogger
{
    private readonly Func<IParameter, Task> callback;
    private readonly IParameter[] parameters;
    private readonly List<IDisposable> subscriptions;
    private bool isEnabled = true;

    public ParameterObserver(Func<IParameter, Task> callback, params IParameter[] parameters)
    {
        this.callback = callback;
        this.parameters = parameters;
        subscriptions = parameters.Select(p => p.ValueChanged.Subscribe(changed => { if (isEnabled) _ = InvokeAsync(changed); })).ToList();
    }

    public void Enable(bool invokeNow)
    {
        isEnabled = true;
        if (invokeNow)
        {
            foreach (var parameter in parameters) _ = InvokeAsync(parameter);
        }
    }

    public void Disable() => isEnabled = false;

    private async Task InvokeAsync(IParameter parameter)
    {
        try
        {
            await callback(parameter);
        }
        catch (Exception e)
        {
            this.Log().Warn(e, $"Parameter observer of {parameter.UniqueId} failed.");
        }
    }

    public void Dispose()
    {
        isEnabled = false;
        subscriptions.ForEach(s => s.Dispose());
    }
}

public interface IParameterObserverCollection
{
}

/// <summary>Observers added here stay disabled until the collection is enabled.</summary>
public class ParameterObserverCollection : IParameterObserverCollection
{
    private readonly List<ParameterObserver> observers = new();
    private bool enabled;

    public void Add(ParameterObserver observer)
    {
        if (!enabled) observer.Disable();
        observers.Add(observer);
    }

    public void Enable(bool invokeNow)
    {
        enabled = true;
        observers.ForEach(o => o.Enable(invokeNow));
    }
}
