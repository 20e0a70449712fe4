namespace DortaTor.DiagramViewer.Attribute;

/// <summary>
/// Binds an element attribute to an outside value named by source and key; null when this binder
/// does not handle the key, else the binding, which the caller disposes to end it.
/// </summary>
public interface IAttributeBinder
{
    IDisposable? TryBind(ElementAttribute attribute, string bindingSource, string bindingKey);
}
