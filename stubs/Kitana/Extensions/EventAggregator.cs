// Stand-in for the Kitana host's event aggregator: publish a message to every subscriber of its type.
using Splat;

namespace DortaTor.Desktop.Kitana.Extensions;

public interface IEventAggregator
{
    /// <summary>Calls each handler subscribed to T (or a base type of it); a handler's failure is logged.</summary>
    void Publish<T>(T message);
    /// <summary>Subscribes the handler until the returned object is disposed.</summary>
    IDisposable Subscribe<T>(Func<T, Task> handler);
}

public class EventAggregator : IEventAggregator, IEnableLogger
{
    private readonly List<(Type Type, Func<object, Task> Handler)> subscriptions = new();

    public void Publish<T>(T message)
    {
        List<Func<object, Task>> handlers;
        lock (subscriptions)
        {
            handlers = subscriptions.Where(s => message is not null && s.Type.IsInstanceOfType(message)).Select(s => s.Handler).ToList();
        }
        foreach (var handler in handlers)
        {
            _ = RunAsync(handler, message!);
        }
    }

    private async Task RunAsync(Func<object, Task> handler, object message)
    {
        try
        {
            await handler(message);
        }
        catch (Exception e)
        {
            this.Log().Warn(e, $"Handler of {message.GetType().Name} failed.");
        }
    }

    public IDisposable Subscribe<T>(Func<T, Task> handler)
    {
        var entry = (typeof(T), (Func<object, Task>)(m => handler((T)m)));
        lock (subscriptions) subscriptions.Add(entry);
        return System.Reactive.Disposables.Disposable.Create(() =>
        {
            lock (subscriptions) subscriptions.Remove(entry);
        });
    }
}
