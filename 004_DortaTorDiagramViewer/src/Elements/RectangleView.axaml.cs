/*
 * Draws a rectangle with three text lines whose border, fill and text colours follow a
 * RectangleViewModel and the current theme. While the control is attached to the visual tree, it
 * subscribes to the view model's colour properties and to theme changes, and turns each colour
 * string into a brush for the current theme. On detach, all four subscriptions are disposed
 * together.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using ReactiveUI;
using DortaTor.DiagramViewer.ViewModels.Elements;

namespace DortaTor.DiagramViewer.Elements
{
    public partial class RectangleView : UserControl, IControlFactory<RectangleView>
    {
        /// <summary>
        /// Holds the four subscriptions; it is non-null only while the control is attached.
        /// </summary>
        IDisposable? cleanupDisposable;
        
        /// <summary>
        /// Keeps the last fill and stroke strings so a theme change can resolve them again.
        /// </summary>
        string fill = "system-primary-subtle";
        string stroke = "layout-divider-strong";
        
        public RectangleView()
        {
            DataContext = new RectangleViewModel();
            InitializeComponent();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Drops any earlier subscriptions so a second attach does not stack duplicate
            // handlers.
            cleanupDisposable?.Dispose();

            // If the DataContext was replaced with another type, no colours are bound.
            if (DataContext is not RectangleViewModel vm)
                return;
            
            var s = vm
                .WhenAnyValue(x => x.BorderColor)
                .Subscribe(c =>
                {
                    stroke = c;
                    // When the string gives no brush, the current stroke is kept.
                    Rect.Stroke = ParseBrush(c) ?? Rect.Stroke;
                });
            
            var v = vm
                .WhenAnyValue(x => x.FillColor)
                .Subscribe(c =>
                {
                    fill = c;
                    Rect.Fill = ParseBrush(c) ?? Rect.Fill;
                });
            
            var f = vm
                .WhenAnyValue(x => x.FontColor)
                .Subscribe(c =>
                {
                    var brush = ParseBrush(c) ?? TopText.Foreground;
                    TopText.Foreground = brush;
                    CenterText.Foreground = brush;
                    BottomText.Foreground = brush;
                });
            
            // Brushes depend on the theme variant, so a theme switch re-resolves the stored
            // strings.
            var t = this.GetObservable(ThemeVariantScope.ActualThemeVariantProperty)
                .Subscribe(_ =>
                {
                    Rect.Fill = ParseBrush(fill) ?? Rect.Fill;
                    Rect.Stroke = ParseBrush(stroke) ?? Rect.Stroke;
                    var brush = ParseBrush(vm.FontColor) ?? TopText.Foreground;
                    TopText.Foreground = brush;
                    CenterText.Foreground = brush;
                    BottomText.Foreground = brush;
                });
            
            cleanupDisposable = new CompositeDisposable(s, v, f, t);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);

            cleanupDisposable?.Dispose();
            cleanupDisposable = null;
        }
        
        /// <summary>
        /// Throws InvalidOperationException when the visual root is not a Window.
        /// </summary>
        IBrush? ParseBrush(string color) => (this.GetVisualRoot() as Window ?? throw new InvalidOperationException("Can't get visual root as Window.")).ParseBrush(ActualThemeVariant, color);
    }
}
