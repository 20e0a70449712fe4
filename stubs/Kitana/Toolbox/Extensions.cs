// Stand-in for the Kitana host toolbox's general extension methods (strings, sequences, checks, observables).
using System.Reactive.Linq;

namespace DortaTor.Desktop.Toolbox.Extensions;

public static class StringExtensions
{
    public static bool EqualsOrdinal(this string? value, string? other, bool ignoreCase = false) =>
        string.Equals(value, other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static bool StartsWithOrdinal(this string value, string prefix) => value.StartsWith(prefix, StringComparison.Ordinal);

    public static bool EndsWithOrdinal(this string value, string suffix) => value.EndsWith(suffix, StringComparison.Ordinal);
}

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source) action(item);
    }

    /// <summary>False for a null or empty sequence.</summary>
    public static bool AnyOrDefault<T>(this IEnumerable<T>? source) => source?.Any() ?? false;
}

public static class AssertExtensions
{
    public static void AssertNotNull(this object? value, string name, string? message = null)
    {
        if (value is null) throw new ArgumentNullException(name, message ?? $"{name} must not be null.");
    }

    public static void AssertNotNullOrEmpty(this string? value, string name, string? message = null)
    {
        if (string.IsNullOrEmpty(value)) throw new ArgumentException(message ?? $"{name} must not be null or empty.", name);
    }
}

public static class ObservableExtensions
{
    /// <summary>Runs the asynchronous handler for each value, one after another.</summary>
    public static IDisposable SubscribeAsync<T>(this IObservable<T> source, Func<T, Task> handler) =>
        source.Select(value => Observable.FromAsync(() => handler(value))).Concat().Subscribe();
}
