// Stand-in for the Kitana host's Harmonic button: an Avalonia Button with a kind, a size and a Remix icon glyph.
using Avalonia;
using Avalonia.Controls;

namespace DortaTor.Desktop.Harmonic.Controls;

public enum ButtonKind
{
    Ghost,
}

public enum ButtonSize
{
    Small,
}

public class HmcButton : Button
{
    public static readonly StyledProperty<ButtonKind> KindProperty = AvaloniaProperty.Register<HmcButton, ButtonKind>(nameof(Kind));
    public static readonly StyledProperty<ButtonSize> SizeProperty = AvaloniaProperty.Register<HmcButton, ButtonSize>(nameof(Size));
    public static readonly StyledProperty<string?> RemixIconProperty = AvaloniaProperty.Register<HmcButton, string?>(nameof(RemixIcon));

    protected override Type StyleKeyOverride => typeof(Button);

    public ButtonKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public ButtonSize Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    /// <summary>The glyph of the Remix icon font shown with the content.</summary>
    public string? RemixIcon { get => GetValue(RemixIconProperty); set => SetValue(RemixIconProperty, value); }
}
