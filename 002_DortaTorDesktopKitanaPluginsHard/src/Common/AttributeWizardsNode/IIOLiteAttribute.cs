/*
 * Marks an extension for IIODefaultObjectNode with a title, optionally passing one diagram file
 * name as its only argument.
 */
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

public class IIOLiteAttribute : ExtensionAttribute
{
    public IIOLiteAttribute(string title) : 
        base(typeof(IIODefaultObjectNode), title)
    {
    }

    public IIOLiteAttribute(string title, string diagramFileName) : this(title)
    {
        Arguments = [diagramFileName];
    }
}
