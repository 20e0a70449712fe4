/*
 * Checkbox control that loads its markup and binds itself to a new CheckBoxViewModel.
 */
using DortaTor.DiagramViewer;
using Avalonia.Controls;

namespace DortaTor.EvalStudioDiagramViewer.Elements;

public partial class CheckBoxView : UserControl, IControlFactory<CheckBoxView>
{
    public CheckBoxView()
    {
        InitializeComponent();
        DataContext = new CheckBoxViewModel();
    }
}
