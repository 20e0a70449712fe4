/*
 * Draws the given wire geometry as a 2-pixel stroke with no fill. The stroke is white until the
 * "layout-divider-strong" theme resource is found, and it is looked up again whenever the theme
 * variant changes. The geometry is held as DataContext, so nothing is drawn if that is replaced
 * with something else.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DortaTor.DiagramViewer.Views;

public class WiresView : Control
{
    private readonly Pen pen = new(Brushes.White, 2);

    public WiresView(StreamGeometry geometry)
    {
        DataContext = geometry;
        ActualThemeVariantChanged += OnThemeChanged;
        // Runs the lookup once at construction so the first render can use the theme brush.
        OnThemeChanged(this, EventArgs.Empty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (DataContext is StreamGeometry geometry)
            context.DrawGeometry(null, pen, geometry);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (this.TryFindResource("layout-divider-strong", ActualThemeVariant, out var value)
            && value is IBrush brush)
        {
            pen.Brush = brush;
            // Requests a redraw so the new brush appears.
            InvalidateVisual();
        }
    }
}
