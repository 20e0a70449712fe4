using Avalonia.Controls;

namespace DortaTor.DiagramViewer;

/// <summary>
/// Lets a control type supply its own parameterless factory for the registry.
/// </summary>
public interface IControlFactory<T>
    where T : Control, IControlFactory<T>, new()
{
    /// <summary>
    /// Implementers may override to configure the control after construction.
    /// </summary>
    static virtual Control CreateInstance() => new T();
}
