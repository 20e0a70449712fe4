/*
 * Describes diagram element view models by their attributes, id, key and size. The
 * self-referencing generic form builds Key from static Category and Name members and builds a
 * fresh attribute set from static Descriptors.
 */
using Avalonia;
using Avalonia.Controls;
using DortaTor.DiagramViewer.Attribute;

namespace DortaTor.DiagramViewer;

public interface IElementViewModel
{
    IReadOnlyDictionary<string, ElementAttribute> Attributes { get; }
    /// <summary>
    /// By default an element refuses resizing and returns false.
    /// </summary>
    bool TrySetSize(Size size) => false;
    uint Id { get; }
    string Key { get; }
    Size Size { get; }
}

public interface IElementViewModel<T> : IElementViewModel
    where T : IElementViewModel<T>
{
    /// <summary>
    /// For example, Category "Logic" with Name "And" gives "Logic.And".
    /// </summary>
    public static virtual string StaticKey => $"{T.Category}.{T.Name}";
    string IElementViewModel.Key => T.StaticKey;

    static abstract string Category { get; }
    static abstract string Name { get; }
    public static virtual IReadOnlyDictionary<string, AttributeDescriptor> Descriptors { get; } =
        new Dictionary<string, AttributeDescriptor>(0);

    /// <summary>
    /// Each access wraps every descriptor in a new ElementAttribute. With the default empty
    /// Descriptors, the result is an empty dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, ElementAttribute> NewAttributes =>
        T.Descriptors
            .ToDictionary(
                kv => kv.Key,
                kv => new ElementAttribute(kv.Value));
}
