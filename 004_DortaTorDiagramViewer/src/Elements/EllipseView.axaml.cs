/*
 * Shows an ellipse with three text blocks whose stroke, fill and text colors follow the
 * EllipseViewModel created in the constructor. While the control is attached to the visual tree,
 * it subscribes to the view model's color strings and to theme changes. It turns each string into
 * a brush through the hosting Window's ParseBrush, using the current theme variant, and disposes
 * the subscriptions on detach or reattach.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.VisualTree;
using ReactiveUI;

namespace DortaTor.DiagramViewer.Elements
{
    public partial class EllipseView: UserControl, IControlFactory<EllipseView>
    {
        /// <summary>
        /// Holds the four subscriptions from the latest attach; disposing it before resubscribing
        /// keeps a reattach from stacking duplicate handlers.
        /// </summary>
        private IDisposable? cleanupDisposable;
        /// <summary>
        /// Last fill and stroke strings seen, kept so the theme handler can parse them again for
        /// the new variant.
        /// </summary>
        private string fill = "system-primary-subtle";
        private string stroke = "layout-divider-strong";
        
        public EllipseView()
        {
            DataContext = new EllipseViewModel();
            InitializeComponent();
        }


        /// <inheritdoc/>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            cleanupDisposable?.Dispose();

            if (DataContext is not EllipseViewModel vm) return;

            var sub1 = vm.WhenAnyValue(x => x.BorderColor)
                .Subscribe(c =>
                {
                    stroke = c;
                    // When parsing yields null, the current brush stays instead of being cleared.
                    Ellipse.Stroke = ParseBrush(c) ?? Ellipse.Stroke;
                });

            var sub2 = vm.WhenAnyValue(x => x.FillColor)
                .Subscribe(c =>
                {
                    fill = c;
                    Ellipse.Fill = ParseBrush(c) ?? Ellipse.Fill;
                });

            var sub3 = vm.WhenAnyValue(x => x.FontColor)
                .Subscribe(c =>
                {
                    // One brush, falling back to TopText's current one, is shared by all three
                    // text blocks.
                    var brush = ParseBrush(c) ?? TopText.Foreground;
                    TopText.Foreground = brush;
                    CenterText.Foreground = brush;
                    BottomText.Foreground = brush;
                });
            
            // Subscribe to theme changes
            var sub4 = this.GetObservable(ThemeVariantScope.ActualThemeVariantProperty)
                .Subscribe(_ =>
                {
                    // Retrigger the brush parsing when theme becomes available
                    Ellipse.Fill = ParseBrush(fill) ?? Ellipse.Fill;
                    Ellipse.Stroke = ParseBrush(stroke) ?? Ellipse.Stroke;
                    var brush = ParseBrush(vm.FontColor) ?? TopText.Foreground;
                    TopText.Foreground = brush;
                    CenterText.Foreground = brush;
                    BottomText.Foreground = brush;
                });

            cleanupDisposable = new CompositeDisposable(sub1, sub2, sub3, sub4);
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
        private IBrush? ParseBrush(string color) => (this.GetVisualRoot() as Window ?? throw new InvalidOperationException("Can't get visual root as Window.")).ParseBrush(ActualThemeVariant, color);
    }
}
