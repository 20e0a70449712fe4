/*
 * A public Window extension that passes all of its arguments unchanged to the shared internal
 * ParseBrush.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace DortaTor.DiagramViewer;

public static class WindowExtensions
{
    public static IBrush? ParseBrush(this Window window, ThemeVariant actualThemeVariant, string color)
        => DortaTor.SharedHelpers.WindowExtensions.ParseBrush(window, actualThemeVariant, color);
}
