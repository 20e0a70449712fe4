using DortaTor.EvalStudioDiagramViewer.Elements;
using Avalonia.Controls;

namespace DortaTor.EvalStudioDiagramViewer.Controls;

/// <summary>
/// View component of CheckboxView
/// </summary>
public partial class CheckboxView : UserControl
{
    /// <summary>
    /// Constructor of <see cref="CheckboxView"/>
    /// </summary>
    public CheckboxView()
    {
        InitializeComponent();
        // Each view creates its own view model, replacing any DataContext inherited from the
        // parent.
        DataContext = new CheckBoxViewModel();
    }
}
