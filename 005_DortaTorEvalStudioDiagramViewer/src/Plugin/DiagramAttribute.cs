using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;

namespace DortaTor.EvalStudioDiagramViewer.Plugin;

/// <summary>
/// Adds a DiagramNode with the given title under the device node; the diagram file name travels as
/// the single extension argument.
/// </summary>
public class DiagramAttribute : ExtensionAttribute
{
    public DiagramAttribute(string fileName, string title) : base(typeof(DiagramNode), title)
    {
        Arguments = [fileName];
    }
}
