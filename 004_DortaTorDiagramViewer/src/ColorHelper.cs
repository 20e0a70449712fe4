/*
 * Normalizes color strings to a canonical form, or to null when the value cannot be used. Border
 * and fill colors share ValidateColor, each with its own token list; font colors accept only three
 * names, matched without regard to case. Two border style names are also defined here.
 */
using Avalonia.Media;

namespace DortaTor.DiagramViewer;

public static class ColorHelper
{
    public static List<string> BorderColors { get; } =
    [
        "layout-divider-strong",
        "layout-divider",
        "layout-divider-silent",
        "content",
        "content-subtle",
        "content-silent",
        "none",
        "custom",
    ];

    public static List<string> FillColors { get; } =
    [
        "layout-container",
        "layout-canvas",
        "interactive-primary",
        "interactive-primary-disabled",
        "interactive-subtle",
        "interactive-subtle-disabled",
        "dataviz-background",
        "dataviz-categorical-1",
        "dataviz-categorical-2",
        "dataviz-categorical-3",
        "dataviz-categorical-4",
        "dataviz-categorical-5",
        "dataviz-categorical-6",
        "content-inverse",
        "layout-divider-strong",
        "none",
        "custom",
    ];

    public static List<string> FontColors { get; } =
    [
        "Theme",
        "Black",
        "White",
    ];

    public static string? ValidateBorderColor(string? color) 
        => ValidateColor(color, BorderColors);

    public static string? ValidateFillColor(string? color) 
        => ValidateColor(color, FillColors);

    /// <summary>
    /// Matching is case-insensitive, but the result is always capitalized, so "BLACK" becomes
    /// "Black"; any other value, including null, gives null.
    /// </summary>
    public static string? ValidateFontColor(string? color)
        => color?.ToLower() switch
        {
            "theme" => "Theme",
            "black" => "Black",
            "white" => "White",
            _ => null,
        };

    /// <summary>
    /// Returns the lowercased input when it is a listed theme token or a color that Color.TryParse
    /// accepts, and null otherwise. For example, "Content" gives "content" and "#FF0000" gives
    /// "#ff0000".
    /// </summary>
    public static string? ValidateColor(string? color, List<string> themeColors)
    {
        color = color?.ToLower();
        // "custom" appears in both lists, but it is rejected here before the list check, so it
        // always gives null.
        if (color is null or "custom")
            return null;

        if (themeColors.Contains(color))
            return color;

        if(Color.TryParse(color, out var _))
            return color;

        return null;
    }

    public const string BorderStyleSolid = "Solid";

    public const string BorderStyleDashed = "Dashed";
}
