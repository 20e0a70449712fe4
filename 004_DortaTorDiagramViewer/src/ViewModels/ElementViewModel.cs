/*
 * Pairs a control with the canvas coordinates at which DiagramView places it.
 */
using Avalonia;
using Avalonia.Controls;

namespace DortaTor.DiagramViewer.ViewModels;

internal class ElementViewModel(Control control, Point location)
{
    public Control Control { get; } = control;
    public double X { get; } = location.X;
    public double Y { get; } = location.Y;
}
