/*
 * Maps element keys, built from a category and a name, to factories that create controls. It also
 * keeps a separate store of default attribute strings for each key. Lookups return null when a key
 * is absent rather than throwing.
 */
using Avalonia.Controls;
using DortaTor.DiagramSerializeable;

namespace DortaTor.DiagramViewer;

public class ElementControlFactoryRegistry
{
    /// <summary>
    /// Name is checked before category. Registering the same category and name again silently
    /// replaces the earlier factory.
    /// </summary>
    public void Register(string category, string name, Func<Control> factory)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException($"Invalid element name: {name}");

        if (string.IsNullOrWhiteSpace(category))
            throw new ArgumentException($"Invalid element category: {category}");

        var key = ElementData.GetKey(category, name);
        factories[key] = factory;
    }

    /// <summary>
    /// There is no validation, and the key is used exactly as given. To pair these defaults with a
    /// factory, pass the key that ElementData.GetKey produces for that category and name.
    /// </summary>
    public void RegisterDefaults(string elementKey, IReadOnlyDictionary<string, string> defaults)
    {
        this.defaults[elementKey] = defaults;
    }
    
    public Func<Control>? GetFactory(string key) 
        => factories.TryGetValue(key, out var factory) 
            ? factory 
            : null;

    public IReadOnlyDictionary<string, string>? GetDefaults(string elementKey) 
        => defaults.TryGetValue(elementKey, out var elementDefaults) 
            ? elementDefaults 
            : null;

    /// <summary>
    /// Returns a copy of the keys, so later registrations do not change a list already returned.
    /// </summary>
    public IReadOnlyList<string> GetRegistered()
        => [.. factories.Keys];

    public bool IsRegistered(string key) 
        => factories.ContainsKey(key);

    public void UnregisterDefaults(string elementKey)
        => defaults.Remove(elementKey);

    private readonly Dictionary<string, Func<Control>> factories = [];
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> defaults = [];
}
