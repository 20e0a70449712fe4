using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

/// <summary>
/// The toolbar above the attributes list with Read, Write and Reset to Default buttons,
/// each with a Remix icon glyph.
/// </summary>
public partial class AttributesToolbar : UserControl
{
    /// <summary>
    /// Builds the control from AttributesToolbar.axaml; the buttons bind by name, so the data
    /// context must expose the three attribute commands.
    /// </summary>
    public AttributesToolbar()
    {
        InitializeComponent();
    }
}
