/*
 * Holds the editable state of an ellipse diagram element: border and fill colours, border style
 * and thickness, font colour, three text slots and a size. Each property is fed from the
 * Attributes entry with the same name. The constructor subscribes to each entry's value stream and
 * copies new values into reactive properties, so bound views update. Descriptors supplies the
 * static label, type, default, input kind and validator for each of those names. Dispose stops the
 * subscriptions before disposing the attributes.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using DortaTor.Desktop.Harmonic.Enumerations;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.DiagramViewer.Elements;

namespace DortaTor.DiagramViewer.Elements;

public partial class EllipseViewModel : ReactiveObject, IElementViewModel<EllipseViewModel>, IDisposable
{
    public static string Category => "Common";
    public static string Name => "Ellipse";

    public uint Id { get; set; }
    public IReadOnlyDictionary<string, ElementAttribute> Attributes { get; } =
        IElementViewModel<EllipseViewModel>.NewAttributes;

    [Reactive]
    private string borderColor = "layout-divider-strong";

    [Reactive]
    private string borderStyle = "Solid";

    [Reactive]
    private double borderThickness = 1;

    [Reactive]
    private string? bottomText;

    [Reactive]
    private string? centerText;

    [Reactive]
    private string fillColor = "layout-container";

    [Reactive]
    private string fontColor = "content";

    /// <summary>
    /// The setter is private, so the size changes only through TrySetSize.
    /// </summary>
    [Reactive(SetModifier = AccessModifier.Private)]
    private Avalonia.Size size = new(96, 64);

    [Reactive]
    private string? topText;

    /// <summary>
    /// Created once in the constructor and released in Dispose; it owns every attribute-to-property
    /// subscription.
    /// </summary>
    private readonly System.Reactive.Disposables.CompositeDisposable subscriptions;

    public EllipseViewModel()
    {
        // The constructor looks up each of these keys in Attributes, so they must all be present.
        // FontColor maps "Black" to "black" and "White" to "white". Any other value, including the
        // descriptor default "Theme", becomes "content".
        subscriptions = new System.Reactive.Disposables.CompositeDisposable([
            Attributes[nameof(BorderColor)].WhenValueChanged.Subscribe(v =>
                BorderColor = v),
            Attributes[nameof(BorderStyle)].WhenValueChanged.Subscribe(v =>
                BorderStyle = v),
            Attributes[nameof(BorderThickness)].WhenValueChanged.Subscribe(v =>
            {
                // Parsing uses the invariant culture, so "2.5" reads as 2.5 on any system locale.
                // An unparsable value such as "abc" leaves the current thickness unchanged.
                if(double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out double newValue))
                    BorderThickness = newValue;
            }),
            Attributes[nameof(BottomText)].WhenValueChanged.Subscribe(v =>
                BottomText = v),
            Attributes[nameof(CenterText)].WhenValueChanged.Subscribe(v =>
                CenterText = v),
            Attributes[nameof(FillColor)].WhenValueChanged.Subscribe(v =>
                FillColor = v),
            Attributes[nameof(FontColor)].WhenValueChanged.Subscribe(v => FontColor = v switch
                {
                    "Black" => "black",
                    "White" => "white",
                    _ => "content",
                }
            ),
            Attributes[nameof(TopText)].WhenValueChanged.Subscribe(v =>
                TopText = v),
        ]);
    }

    public void Dispose()
    {
        // Subscriptions are released first, so no further attribute values are pushed into the
        // properties while the attributes are disposed.
        subscriptions.Dispose();
        foreach (ElementAttribute e in Attributes.Values)
            e.Dispose();
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Accepts any size and always returns true.
    /// </summary>
    public bool TrySetSize(Avalonia.Size newSize)
    {
        Size = newSize;
        return true;
    }

    /// <summary>
    /// The BorderThickness validator rounds, clamps to 0..16 and returns an invariant string, or
    /// null if parsing fails. For example, "3.6" gives "4", "20" gives "16" and "-1" gives "0".
    /// Math.Round rounds halves to even, so "2.5" gives "2".
    /// </summary>
    public static IReadOnlyDictionary<string, AttributeDescriptor> Descriptors { get; } = new Dictionary<string, AttributeDescriptor>
    {
        [nameof(BorderColor)] = new(nameof(BorderColor), "Border Color", typeof(string), ColorHelper.BorderColors[0], Validator: ColorHelper.ValidateBorderColor),
        [nameof(BorderStyle)] = new(nameof(BorderStyle), "Border Style", typeof(string), "Solid", InputFieldType.ComboBox, ["Solid", "Dashed"]),
        [nameof(BorderThickness)] = new(nameof(BorderThickness), "Border Thickness", typeof(double), "2", InputFieldType.NumericUpDown, Validator: v => double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var d) ? Math.Max(0d, Math.Min(16d, Math.Round(d))).ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
        [nameof(BottomText)] = new(nameof(BottomText), "Bottom Text", typeof(string), ""),
        [nameof(CenterText)] = new(nameof(CenterText), "Center Text", typeof(string), ""),
        [nameof(FillColor)] = new(nameof(FillColor), "Fill Color", typeof(string), ColorHelper.FillColors[0], Validator: ColorHelper.ValidateFillColor),
        [nameof(FontColor)] = new(nameof(FontColor), "Font Color", typeof(string), "Theme", Validator: ColorHelper.ValidateFontColor),
        [nameof(TopText)] = new(nameof(TopText), "Top Text", typeof(string), ""),
    };
}
