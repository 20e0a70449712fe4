/*
 * Turns a color string into a brush. "none" gives a transparent brush; otherwise a theme resource
 * with that key is tried first, then a literal color parse, and null is returned if both fail.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace DortaTor.SharedHelpers;

internal static class WindowExtensions
{
    public static IBrush? ParseBrush(this Window window, ThemeVariant actualThemeVariant, string color)
    {
        IBrush? result = null;
        if (color == "none")
            result = Brushes.Transparent;
        else
        {
            if (window.TryFindResource(color, actualThemeVariant, out var value) && value is IBrush brush)
                result = brush;
            else if (Color.TryParse(color, out var c))
                result = new SolidColorBrush(c);
        }
        return result;
    }
}
