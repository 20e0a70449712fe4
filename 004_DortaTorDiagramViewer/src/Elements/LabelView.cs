/*
 * Avalonia control for a label element that creates its own LabelViewModel as DataContext. While
 * attached to the visual tree, it keeps the Text foreground in step with the view model's
 * FontColor and the active theme variant. The colour name is resolved to a brush through the
 * hosting window. Detaching disposes those subscriptions.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ReactiveUI;

namespace DortaTor.DiagramViewer.Elements;

public sealed partial class LabelView : UserControl, IControlFactory<LabelView>
{
    private IDisposable? cleanupDisposable;

    public LabelView()
    {
        DataContext = new LabelViewModel();
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Clears subscriptions from an earlier attach, so re-attaching does not subscribe twice.
        cleanupDisposable?.Dispose();

        if (DataContext is not LabelViewModel vm) return;

        // A theme change re-resolves the same colour name. If ParseBrush returns null, the current
        // foreground is kept.
        var onTheme = this.GetObservable(ThemeVariantScope.ActualThemeVariantProperty)
            .Subscribe(_ => Text.Foreground = ParseBrush(vm.FontColor!) ?? Text.Foreground);

        var onVm = vm.WhenAnyValue(x => x.FontColor)
            .Subscribe(c => Text.Foreground = ParseBrush(c!) ?? Text.Foreground);

        cleanupDisposable = new System.Reactive.Disposables.CompositeDisposable(onTheme, onVm);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        cleanupDisposable?.Dispose();
        cleanupDisposable = null;
    }

    private Avalonia.Media.IBrush? ParseBrush(string color)
    {
        // Throws when the visual root is not a Window.
        var topLevel = this.GetVisualRoot() as Window
            ?? throw new InvalidOperationException("Can't get visual root as Window.");
        return topLevel?.ParseBrush(ActualThemeVariant, color);
    }
}
